/*
 * Names two script kinds with explicit numeric values: Raw 0, Selector 1.
 */
namespace CefSharpScraper.Project
{
    public enum ScriptType
    {
        Raw = 0,
        Selector = 1
    }
}
