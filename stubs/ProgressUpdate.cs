// Stands in for the agent SDK's progress update of a diagnostic and its result types.
namespace Torritix.TechHub.Common
{
    using Google.Protobuf.WellKnownTypes;

    public enum ResultType
    {
        Pass,
        Fail,
        Error,
        RuntimeError,
        NoDevice,
        DriverError,
    }

    public class ProgressUpdate
    {
        public string TestName { get; set; }

        public string TestKey { get; set; }

        public string DeviceId { get; set; }

        public int Progress { get; set; }

        public int OverallProgress { get; set; }

        public Timestamp StartTime { get; set; }

        public Duration Duration { get; set; }

        public ResultType Result { get; set; }

        public string ResultKey { get; set; }

        public string ErrorCodeDescription { get; set; }

        public string StatusCode { get; set; }

        public string REKey { get; set; }

        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }
}
