/*
 * Writes a lambda value starting from a freshly reset recorded element, reusing the Helium value
 * converter. Types are reported through the shared Helium type converter.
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
    public class StartingPageLambdaToUniversalConverter : ILambdaToUniversalConverter
    {
        public static readonly StartingPageLambdaToUniversalConverter Instance = new StartingPageLambdaToUniversalConverter();
        
        public IStackAction<LambdaVoid> ConvertValue(bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer) =>
            StackMonad.Replace(() =>
            {
                // Unlike the current-page converter, this uses no browser preparation and ignores
                // the context. RecordedElement.Reset() is called inside the Replace callback.
                return new HeliumLambdaToUniversalConverter(RecordedElement.Reset()).ConvertValue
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
