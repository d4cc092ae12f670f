/*
 * Adapts a USB diagnostic wrapper to the shared diagnostic helper base class. One wrapper
 * instance, created in the constructor, provides the configuration parsing, test runs with a
 * callback, raw result text and result tuples converted to DiagResultInfo. An immutable record
 * holding USB item data is also defined here.
 */
using System;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common.Utilities.Helpers;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Torritix.TechHub.Plugins
{
    // ReSharper disable once InconsistentNaming
    internal class UsbDiagWrapperHelper : EmptyDiagWrapperHelper
    {
        private readonly UsbDiagnosticWrapper.DiagWrapper _wrapper;

        public UsbDiagWrapperHelper()
        {
            _wrapper = new UsbDiagnosticWrapper.DiagWrapper();
        }

        public override string GetResultsString()
        {
            return _wrapper.TestResults;
        }

        public override List<string> GetValidItemIds()
        {
            // Because the first greedy .* backtracks as little as it can on each line, group 1 is
            // the second-to-last comma field, so "a,b,c,d" yields "c".
            var regex = new Regex(".*,(.*),.*");
            var matches = regex.Matches(_wrapper.GetConfiguration());
            return matches.Select(m => m.Groups[1]?.Value).ToList();
        }

        public bool Run(int testCase, string itemId)
        {
            _wrapper.TestResults = "";
            return false;
        }

        public override bool Run(int testCase, string itemId, RunTestCallback RunTestcb)
        {
            return _wrapper.RunTest(testCase, itemId, RunTestcb);
        }

        // ReSharper disable once IdentifierTypo
        public override List<DiagResultInfo> GetResultList()
        {
            var items = _wrapper.GetResultList();
            // Tuple fields pass positionally, Item1 through Item5, into the DiagResultInfo
            // constructor.
            return items.Select(info => new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5)).ToList();
        }
    }

    /// <summary>
    /// Init-only properties fix each value once the object initializer finishes.
    /// </summary>
    public class UsbDataEx
    {
        public string ItemId { get; init; }

        public DateTimeOffset CollectionTime { get; init; }

        public bool IsTestable { get; init; }

        public TelemetryData.UsbInfo Info { get; init; }
    }
}
