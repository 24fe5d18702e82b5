/*
 * Gives selectors a shorthand for attaching a script built from a function body.
 */
using CefSharpShared;

namespace CefSharpScraper.Lambda
{
    public static class ElementSelectorExtensions
    {
        public static ElementsSelector AddScript(this ElementSelector selector, string functionBody)
        {
            // Wraps the body into a function, then passes it to Add under the name "script".
            return selector.Add("script", RecordedElement.MakeFunctionFromBody(functionBody));
        }
    }
}
