/*
 * Delegate that maps a coded element to an optional replacement element.
 */
using TreeLanguage.Core;
using Utilities;
namespace CefSharpScraper.Project
{
    public delegate IMaybe<ICodedElement> CodeReplacer(ICodedElement element);
}
