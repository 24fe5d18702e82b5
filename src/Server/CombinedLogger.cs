/*
 * Forwards each logging call to two IGlobalLogger instances, first Log1 and then Log2, with the
 * same arguments. ErrorDataPath comes from the first logger and falls back to the second only when
 * the first reports null.
 */
using Utilities;

namespace CefSharpScraper.Server
{
    public class CombinedLogger : IGlobalLogger
    {
        public string ErrorDataPath { get { return Log1.ErrorDataPath ?? Log2.ErrorDataPath; } }

        private readonly IGlobalLogger Log1;
        private readonly IGlobalLogger Log2;

        public CombinedLogger(IGlobalLogger log1, IGlobalLogger log2)
        {
            Log1 = log1;
            Log2 = log2;
        }

        public void Clear()
        {
            Log1.Clear();
            Log2.Clear();
        }

        public void GlobalLog(LogType type, string status, string message)
        {
            // If the first logger throws, the exception ends the call and the second logger is not
            // called.
            Log1.GlobalLog(type, status, message);
            Log2.GlobalLog(type, status, message);
        }

        public void Log(LogType type, int threadId, string status, string message)
        {
            Log1.Log(type, threadId, status, message);
            Log2.Log(type, threadId, status, message);
        }
    }
}
