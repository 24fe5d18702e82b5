/*
 * Converts a SEQUENCE-typed universal value into a lambda value, pairing each array item with the
 * matching RecordedElement from a list fixed at construction rather than with the element passed
 * at call time. Each item is converted by the wrapped HeliumUniversalToLambdaConverter, and any
 * other type is rejected with an exception.
 */
using System;
using Utilities;
using TreeLanguage.Utils;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Core.Cache;
using CefSharpScraper.Lambda;

namespace CefSharpScraper.Lambda
{
    public class SequenceUniversalToLambdaConverter
    {
        public SequenceUniversalToLambdaConverter(HeliumUniversalToLambdaConverter baseConverter, ILinkedList<RecordedElement> elements)
        {
            BaseConverter = baseConverter;
            Elements = elements;
        }

        private readonly HeliumUniversalToLambdaConverter BaseConverter;
        private readonly ILinkedList<RecordedElement> Elements;

        /// <summary>
        /// Walks the element list and the reader list together, so the i-th item is paired with the
        /// i-th element. The readers decide when recursion stops, so the element list must have at
        /// least as many entries as the array.
        /// </summary>
        private IStackAction<IListValue<ILambdaPair<RecordedElement, ILambdaValue>>> ConvertToStsPairsWithElement(Substitutions subs, MetaType itemType, ILinkedList<RecordedElement> elements, ILinkedList<IUniversalDataReader> readers)
        {
            return StackMonad.Replace(() => StackMonad.Complete(readers.Read((head, tail) => new ConsList<ILambdaPair<RecordedElement, ILambdaValue>>(new PairValue<RecordedElement, ILambdaValue>(
                StackMonad.Complete(elements.Head), BaseConverter.ConvertValue(subs, itemType, head)), ConvertToStsPairsWithElement(subs, itemType, elements.Tail, tail)), () => ListValue.Empty<ILambdaPair<RecordedElement, ILambdaValue>>())));
        }

        public IStackAction<ILambdaValue> ConvertValue(Substitutions substitutions, MetaType type, IUniversalDataReader reader)
        {
            return type.CompositeOrNamed<IStackAction<ILambdaValue>>(substitutions, (name, composite) =>
            {
                // Unlike the base converter, which stores its SequenceMode, this pair always
                // carries the number 0.
                if (name == "SEQUENCE")
                    return Maybe.Just(StackMonad.Complete(LambdaPair.Create(new LambdaFunction(args =>
                    {
                        // The argument is still passed through StackMonad.Continue, but its value
                        // is ignored and the stored Elements are used.
                        return StackMonad.Continue(args[0], elem =>
                        {
                            return ConvertToStsPairsWithElement(substitutions, composite.Members[1], Elements, reader.ReadArray());
                        });
                    }), NumberValue.Create(0))));

                // Named types and non-SEQUENCE composites both produce Nothing, which ElseThrow
                // turns into an InvalidOperationException.
                return Maybe.Nothing<IStackAction<ILambdaValue>>();
            }, name => Maybe.Nothing<IStackAction<ILambdaValue>>()).ElseThrow(() => new InvalidOperationException("Type must be a sequence."));
        }
    }
}
