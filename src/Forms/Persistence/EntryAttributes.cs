/*
 * Two enums: an entry marker where zero means None and one means Undoable, and the kinds of
 * project command.
 */
namespace CefSharpScraper.Forms.Persistence
{
    public enum EntryAttributes
    {
        None = 0,
        Undoable = 1
    }
    public enum ProjectCommandType
    {
        ProjectCreated = 0,
        ProjectLoaded = 1,
        ProjectUnloaded = 2,
        ProjectModified = 3,
        Annotation = 4
    }
}
