/*
 * Outcome reported for a run: none yet, failed or completed.
 */
namespace CefSharpScraper
{
    public enum GlobalResultStatus
    {
        NoResult = 0,
        Failed = 1,
        Completed = 2
    }
}
