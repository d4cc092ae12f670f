// Stands in for the agent SDK's base class of diagnostic plug-ins: the log, the host's entry that runs the
// plug-in's [DiagnosticMethod], and the helpers that such a method calls.
namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Google.Protobuf.WellKnownTypes;
    using Torritix.TechHub.Metadata;
    using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public abstract class BaseDiagnosticPlugin
    {
        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticGuid)
        {
            _log = new DtpLog(logId);
        }

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract bool IsCommodityDiagnosticsSupported(int ProcessID);

        /// <summary>Runs the plug-in's [DiagnosticMethod] method whose arguments type fits the arguments given.</summary>
        public Task<List<DiagnosticsDatatypeItem<T>>> RunDiagnosticAsync<T>(List<string> itemIds, object arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var method = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(m =>
                m.GetCustomAttribute<DiagnosticMethodAttribute>() != null && m.GetParameters()[1].ParameterType.IsInstanceOfType(arguments));
            return (Task<List<DiagnosticsDatatypeItem<T>>>)method.Invoke(this, new object[] { itemIds, arguments, progress, cancellationToken });
        }

        /// <summary>Tells for each item whether the machine has a device of the class, and whether such a device has no driver.</summary>
        protected List<(string ItemId, bool IsPresent, bool HasDriverError)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds, IProgress<ProgressUpdate> progress,
            string testName, string testKey, int appProcessId, Guid classGuid, bool skipDriverCheck)
        {
            var devices = DeviceTree.Load().Devices.Where(d => Guid.TryParse(d.ClassGuid, out var guid) && guid == classGuid).ToList();
            return itemIds.Select(itemId => (itemId, devices.Any(), !skipDriverCheck && devices.Any(d => string.IsNullOrEmpty(d.Service)))).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress)
        {
            SendCompletedProgressUpdate(progress, testName, testKey, itemId, overallProgress, ResultType.NoDevice);
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string itemId)
        {
            SendCompletedProgressUpdate(progress, testName, testKey, itemId, overallProgress, ResultType.DriverError);
        }

        protected void HandleDiagnosticProgressUpdate(int progress, ProgressUpdate progressData)
        {
            progressData.Progress = progress;
        }

        /// <summary>Maps a test's status to the result type of that name, else to <see cref="ResultType.Error"/>.</summary>
        protected ResultType GetMappedResultType(string status)
        {
            return System.Enum.GetNames<ResultType>().Contains(status) ? System.Enum.Parse<ResultType>(status) : ResultType.Error;
        }

        protected string GetMappedResultKey(ResultType type)
        {
            return "idiag.result." + type.ToString().ToLowerInvariant();
        }

        /// <summary>Passes only when every result key is the pass key.</summary>
        protected (string ResultString, bool Result) EvaluateOverallResult(List<string> resultKeys)
        {
            var passed = resultKeys.All(key => key == GetMappedResultKey(ResultType.Pass));
            return (passed ? "Passed" : "Failed", passed);
        }

        private void SendCompletedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress, ResultType result)
        {
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Progress = 100,
                OverallProgress = overallProgress,
                StartTime = DateTimeOffset.UtcNow.ToTimestamp(),
                Result = result,
                ResultKey = GetMappedResultKey(result),
                IsDiagnosticCompleted = true,
            });
        }
    }
}
