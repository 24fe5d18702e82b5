/*
 * Severities ordered from Trace to Fatal, then Output; Default is an alias of Info.
 */
namespace CefSharpScraper
{
    public enum LogSeverity
    {
        Trace = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
        Fatal = 4,
        Output = 5,
        Default = Info
    }
}
