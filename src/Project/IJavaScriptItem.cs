/*
 * Declares a read-only contract exposing an item's name and its code string.
 */
namespace CefSharpScraper.Project
{
    public interface IJavaScriptItem
    {
        string Name { get;  }
        string Code { get;  }
    }
}
