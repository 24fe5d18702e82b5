/*
 * Writes a lazily read list of element/value pairs to universal output in order. Each pair's value
 * is converted by a converter bound to that pair's element, and only after that conversion
 * completes is the tail read and handled the same way.
 */
using System.Collections.Immutable;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public class CurrentHeliumLambdaToUniversalConverter : HeliumLambdaToUniversalConverter
    {
        public CurrentHeliumLambdaToUniversalConverter(RecordedElement elem) : base(elem)
        {
        }

        /// <summary>
        /// An empty list completes with LambdaVoid.Value and writes nothing. Otherwise the method
        /// recurses once per pair, sharing substitutions, itemType and writer across all items.
        /// </summary>
        protected override IStackAction<LambdaVoid> ConvertStsSync(Substitutions substitutions, MetaType itemType,
            IListValue<ILambdaValue> pairList, IUniversalDataWriter writer)
        {
            return pairList.ReadListLazy((head, tail) =>
                {
                    return head.Continue(value =>
                    {
                        // Each item must evaluate to a pair. A non-pair value throws
                        // InvalidCastException here, as does a First that is not a RecordedElement
                        // at the cast below.
                        var pair = (ILambdaPair<ILambdaValue, ILambdaValue>) value;
                        // A fresh converter is built for each pair, so the pair's own element is
                        // the context for converting its Second value.
                        return pair.First.Continue(nextElem => new CurrentHeliumLambdaToUniversalConverter((RecordedElement) nextElem)
                            .ConvertValue(false, substitutions, itemType, pair.Second, writer)
                            .Continue(done => StackMonad.Replace((ct, context) => StackMonad
                                .Continue(StackMonad.Complete((Void) null), // used to prevent unstack
                                    _ => tail.Continue(tailValue => ConvertStsSync(substitutions, itemType, tailValue,
                                        writer))))));
                    });
                },
                StackMonad.Complete(LambdaVoid.Value));
        }
    }
}
