/*
 * Holds a loaded extension together with the built-in elements and assignments it contributes; the
 * constructor turns null collections into empty ones, so readers need no null checks.
 */
using HeliumExtensionsCore;
using TreeLanguage.Core;
using Utilities;

namespace CefSharpScraper.LambdaExtensions
{
    public class LambdaExtension
    {
        public readonly HeliumExtension Extension;
        public readonly ICountable<IBuiltInElement> BuiltIns;
        public readonly ICountable<IAssignmentElement> Assignments;

        public LambdaExtension(
                HeliumExtension extension,
                ICountable<IBuiltInElement> builtIns,
                ICountable<IAssignmentElement> assignments)
        {
            this.Extension = extension;
            this.BuiltIns = builtIns ?? Countable.Empty<IBuiltInElement>();
            this.Assignments = assignments ?? Countable.Empty<IAssignmentElement>();
        }
    }
}
