/*
 * Editor access levels: normal, read-only or locked.
 */
namespace CefSharpScraper.Forms
{
    public enum JavaScriptEditorMode
    {
        Normal = 0,
        ReadOnly = 1,
        Locked = 2
    }
}
