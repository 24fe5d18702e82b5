/*
 * Kinds of change a database update event can report.
 */
namespace CefSharpScraper.Data
{
    public enum DatabaseUpdateEventType
    {
        Delete = 0,
        Insert = 1,
        Update = 2,
        Reset = 3
    }
}
