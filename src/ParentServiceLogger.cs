using Utilities;

namespace CefSharpScraper
{
    /// <summary>
    /// Sends the log lines at or above a severity to the parent that started the program.
    /// </summary>
    public class ParentServiceLogger : IGlobalLogger
    {
        private readonly IParentService Parent;
        private readonly LogSeverity Severity;

        public ParentServiceLogger(IParentService parent, LogSeverity severity)
        {
            Parent = parent;
            Severity = severity;
        }

        public string ErrorDataPath => null;

        public void Clear() { }

        public void GlobalLog(LogType type, string status, string message) => Log(type, -1, status, message);

        public void Log(LogType type, int threadId, string status, string message)
        {
            var severity = GetSeverity(type);
            if (severity >= Severity) Parent.Log(message, severity);
        }

        /// <summary>
        /// Messages that the project's code writes are its output; the proxy server's lines are
        /// traces.
        /// </summary>
        private static LogSeverity GetSeverity(LogType type)
        {
            switch (type)
            {
                case LogType.Error: return LogSeverity.Error;
                case LogType.Warning: return LogSeverity.Warn;
                case LogType.Message: return LogSeverity.Output;
                case LogType.Other: return LogSeverity.Trace;
                default: return LogSeverity.Info;
            }
        }
    }
}
