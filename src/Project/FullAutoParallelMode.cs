/*
 * Enumerates three levels of the full-auto parallel setting: Off, TopLevel, All.
 */
namespace CefSharpScraper.Project
{
    public enum FullAutoParallelMode
    {
        Off,
        TopLevel,
        All,
    }
}
