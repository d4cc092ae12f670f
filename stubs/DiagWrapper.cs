// Stands in for the native USB test library, which this machine does not have: no configuration, no test run, no
// results.
namespace UsbDiagnosticWrapper
{
    using System.Collections.Generic;
    using Torritix.Common.DiagWrapper.Helper;

    public class DiagWrapper
    {
        public string TestResults { get; set; } = string.Empty;

        public string GetConfiguration() => string.Empty;

        public bool RunTest(int testCase, string itemId, RunTestCallback callback) => false;

        public List<(string, string, string, string, string)> GetResultList() => new List<(string, string, string, string, string)>();
    }
}
