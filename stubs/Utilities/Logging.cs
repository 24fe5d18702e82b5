// Stand-in for the maker's Utilities library (not available): the loggers that the program's logs
// (project log, browser log) implement, and the helpers it logs through.
namespace Utilities
{
    public enum LogType { Default, Info, Message, Success, Warning, Error, Other }

    /// <summary>A log that one thread (a browser) writes to.</summary>
    public interface IThreadLogger
    {
        void Log(LogType type, string status, string message);
    }

    /// <summary>The log of a whole run; a message may say which thread it is from.</summary>
    public interface IGlobalLogger
    {
        string ErrorDataPath { get; }
        void Clear();
        void GlobalLog(LogType type, string status, string message);
        void Log(LogType type, int threadId, string status, string message);
    }

    /// <summary>A thread's log that writes to a global one under the thread's id.</summary>
    public class GlobalThreadLogger : IThreadLogger
    {
        private readonly IGlobalLogger Logger;
        private readonly int ThreadId;
        public GlobalThreadLogger(IGlobalLogger logger, int threadId) { Logger = logger; ThreadId = threadId; }
        public void Log(LogType type, string status, string message) => Logger?.Log(type, ThreadId, status, message);
    }

    public static class Logger
    {
        /// <summary>Logs a message without a status.</summary>
        public static void Log(this IThreadLogger logger, LogType type, string message) => logger?.Log(type, null, message);
        public static void Log(IGlobalLogger logger, LogType type, int threadId, string message) => logger?.Log(type, threadId, null, message);
        /// <summary>With setStatus, the message is also the log's new status.</summary>
        public static void GlobalLog(IGlobalLogger logger, LogType type, string message, bool setStatus) =>
            logger?.GlobalLog(type, setStatus ? message : null, message);
    }
}
