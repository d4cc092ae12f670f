// Stands in for the agent SDK's base of native test library wrappers, with members that answer empty.
namespace Torritix.Common.DiagWrapper.Helper
{
    using System.Collections.Generic;
    using Torritix.TechHub.Common.Utilities.Helpers;

    /// <summary>Reports a test's progress, in percent.</summary>
    public delegate void RunTestCallback(int progress);

    public class EmptyDiagWrapperHelper
    {
        public virtual string GetResultsString() => string.Empty;

        public virtual List<string> GetValidItemIds() => new List<string>();

        public virtual bool Run(int testCase, string itemId, RunTestCallback RunTestcb) => false;

        public virtual List<DiagResultInfo> GetResultList() => new List<DiagResultInfo>();
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public record DiagResultInfo(string ItemId, string TestName, string Result, string ErrorCode, string Description);
}
