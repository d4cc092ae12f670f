// Stands in for the agent SDK's logging: a log that writes each line to standard error.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    using System;

    public interface IDtpLog
    {
        IDtpLog Verbose(string text);

        IDtpLog Debug(string text);

        IDtpLog Debug(Exception exception, string text);

        IDtpLog Info(string text);

        IDtpLog Error(string text);
    }

    public class DtpLog : IDtpLog
    {
        private readonly string logId;

        public DtpLog(string logId) => this.logId = logId;

        public IDtpLog Verbose(string text) => Write(nameof(Verbose), text);

        public IDtpLog Debug(string text) => Write(nameof(Debug), text);

        public IDtpLog Debug(Exception exception, string text) => Write(nameof(Debug), $"{text}: {exception}");

        public IDtpLog Info(string text) => Write(nameof(Info), text);

        public IDtpLog Error(string text) => Write(nameof(Error), text);

        private IDtpLog Write(string level, string text)
        {
            Console.Error.WriteLine($"[{logId}] {level}: {text}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    /// <summary>The SDK's base of classes that log through a given log.</summary>
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }
}
