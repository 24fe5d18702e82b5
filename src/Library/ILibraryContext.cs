/*
 * A scraper context that is also a lambda value, with a lock object and a settable lock flag.
 */
using CefSharpScraper.Lambda;
using TreeLanguage.Core.Runtime;
namespace CefSharpScraper.Library
{
    public interface ILibraryContext : IScraperContext, ILambdaValue
    {
        object Locker { get; }
        bool IsLocked { get; set; }
    }
}
