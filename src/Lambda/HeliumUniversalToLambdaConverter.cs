/*
 * Extends the plain universal-to-lambda conversion with handling for SEQUENCE and TREE composite
 * types and the VOID named type, and falls back to the base converter for every other type.
 * ConvertValue and ConvertToStsPairs call each other: sequence and tree values become pairs
 * holding a function that, given a RecordedElement, builds a list pairing that element with each
 * converted array item. The SequenceMode given at construction is stored next to each sequence
 * function as a number.
 */
using System;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using Utilities;
using TreeLanguage.Utils;
using TreeLanguage.Core.Cache;
using CefSharpScraper.Lambda;
using TreeLanguage.Core;

namespace CefSharpScraper.Lambda
{
    public class HeliumUniversalToLambdaConverter : PlainUniversalToLambdaConverter
    {
        public HeliumUniversalToLambdaConverter(SequenceMode sequenceMode)
        {
            this.SequenceMode = sequenceMode;
        }

        protected readonly SequenceMode SequenceMode;

        public override MetaType ConvertType(UniversalType type)
        {
            return HeliumUniversalToLambdaTypeConverter.Instance.ConvertType(type);
        }

        public override IStackAction<ILambdaValue> ConvertValue(Substitutions substitutions, MetaType type, IUniversalDataReader reader)
        {
            // CompositeOrNamed picks a branch depending on whether the type is a composite or a
            // named type. A Nothing from either branch makes Else fall back to the base converter.
            return type.CompositeOrNamed<IStackAction<ILambdaValue>>(substitutions, (name, composite) =>
            {
                switch (name)
                {
                    case "SEQUENCE":
                        // A sequence becomes a pair of a function and the sequence mode as a
                        // number. The function continues from its first argument and pairs that
                        // element with every array item, each converted as composite.Members[1].
                        return Maybe.Just(StackMonad.Complete(LambdaPair.Create(new LambdaFunction(args =>
                        {
                            return StackMonad.Continue(args[0], elem =>
                            {
                                return ConvertToStsPairs(substitutions, composite.Members[1], (RecordedElement) elem, reader.ReadArray());
                            });
                        }), NumberValue.Create((int) SequenceMode))));
                    case "TREE":
                        // A tree nests pairs: first the converted "value" property, then a
                        // function that pairs the element with each item of "children", then a
                        // constant 0. Children are converted with the whole tree type, so each
                        // child is itself a tree.
                        return Maybe.Just(StackMonad.Complete(LambdaPair.Create(ConvertValue(substitutions, composite.Members[1], reader.ReadProperty("value")), LambdaPair.Create(new LambdaFunction(args =>
                        {
                            return StackMonad.Continue(args[0], elem =>
                            {
                                return ConvertToStsPairs(substitutions, composite, (RecordedElement) elem, reader.ReadProperty("children").ReadArray());
                            });
                        }), NumberValue.Create(0)))));
                    default:
                        return Maybe.Nothing<IStackAction<ILambdaValue>>();
                }
            }, name =>
            {
                if (name == "VOID")
                {
                    // With a serializer set, VOID is read as a string and deserialized. Without
                    // one, the reader is not touched and the shared void action is returned.
                    if (HeliumLambdaToUniversalConverter.Serializer != null)
                    {
                        var result = reader.ReadString();
                        return Maybe.Just(StackMonad.Complete(HeliumLambdaToUniversalConverter.Serializer.Deserialize(result)));
                    }
                    else
                    {
                        return Maybe.Just(LambdaStackMonad.Void);
                    }
                }
                
                return Maybe.Nothing<IStackAction<ILambdaValue>>();
            }).Else(() => base.ConvertValue(substitutions, type, reader));
        }

        /// <summary>
        /// Each array reader becomes a cons cell: its head pairs the same RecordedElement with the
        /// converted item, and its tail is this method applied to the remaining readers. No readers
        /// left gives an empty list.
        /// </summary>
        private IStackAction<IListValue<ILambdaPair<RecordedElement, ILambdaValue>>> ConvertToStsPairs(Substitutions subs, MetaType itemType, RecordedElement elem, ILinkedList<IUniversalDataReader> readers)
        {
            return StackMonad.Replace(() => StackMonad.Complete(readers.Read((head, tail) => new ConsList<ILambdaPair<RecordedElement, ILambdaValue>>(
                new PairValue<RecordedElement, ILambdaValue>(StackMonad.Complete(elem), ConvertValue(subs, itemType, head)), ConvertToStsPairs(subs, itemType, elem, tail)), () => ListValue.Empty<ILambdaPair<RecordedElement, ILambdaValue>>())));
        }
    }
}
