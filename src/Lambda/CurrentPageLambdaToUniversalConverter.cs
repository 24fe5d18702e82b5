/*
 * Writes a lambda value to a universal data writer, starting from the browser's current recorded
 * element. It also reports the value's universal type by delegating to the shared Helium type
 * converter.
 */
using System;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;

using H = HeliumExtensionsCore;

namespace CefSharpScraper.Lambda
{
    public class CurrentPageLambdaToUniversalConverter : ILambdaToUniversalConverter
    {
        public static readonly CurrentPageLambdaToUniversalConverter Instance = new CurrentPageLambdaToUniversalConverter();
        
        public IStackAction<LambdaVoid> ConvertValue(bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer) =>
            StackMonad.Replace((ct, context) =>
            {
                if(context.UserContext is IScraperContext scraper)
                {
                    // When the user context is a scraper, this blocks on browser preparation
                    // before the current element is read. Any other context skips the step.
                    scraper.Browser.ReadOnlyBrowser.PrepareToRunInBrowser().Wait();
                }
                // The current element is fetched inside the Replace callback, after any
                // preparation, so it reflects the page state at that point.
                return new CurrentHeliumLambdaToUniversalConverter(RecordedElement.Current()).ConvertValue
                (
                    async, substitutions, type, thunk, writer
                );
            });

        public UniversalType ConvertType
        (
            Substitutions substitutions, IExtraInfo extraInfo, MetaType type
        ) => HeliumLambdaToUniversalTypeConverter.Instance.ConvertType(substitutions, extraInfo, type);
    }
}
