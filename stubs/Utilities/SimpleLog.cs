// Stand-in for the maker's Utilities library (not available): a plain log of exceptions, one file
// a day in the log folder.
using System;
using System.IO;

namespace Utilities
{
    public static class SimpleLog
    {
        private static readonly object Locker = new object();
        public static string LogFolder { get; private set; } = Path.Combine(Path.GetTempPath(), "Logs");

        public static void SetLogFile(string folder) => LogFolder = folder;

        public static string LogFilePath => Path.Combine(LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        public static void Log(Exception exception)
        {
            lock (Locker)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {exception}{Environment.NewLine}{Environment.NewLine}");
            }
        }
    }
}
