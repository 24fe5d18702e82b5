/*
 * Conflict policy for inserts; None is an alias of Default, so both are zero.
 */
namespace CefSharpScraper.Data
{
    public enum InsertMode
    {
        Default = 0,
        None = Default,
        Ignore = 1,
        Replace = 2
    }
}
