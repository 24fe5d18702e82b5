/*
 * Writes lambda values to a universal data writer, adding cases for SEQUENCE and TREE composites
 * and the VOID named type on top of the plain converter. ConvertValue picks a case by type name.
 * Sequences and tree children are expanded into lists of element/value pairs and walked by
 * ConvertStsSync. Any type no case claims falls through to the base converter.
 */
using CefSharpScraper.Library;
using System;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public class HeliumLambdaToUniversalConverter : PlainLambdaToUniversalConverter
    {
        /// <summary>
        /// Recorded element that the states lists of sequences and tree children are read against;
        /// the constructor stores it with auto-parallel switched on.
        /// </summary>
        public readonly RecordedElement Elem;

        /// <summary>
        /// Shared by every instance; when set, VOID values are written as its serialized string
        /// instead of the literal "Void".
        /// </summary>
        public static Serializer Serializer;

        public HeliumLambdaToUniversalConverter(RecordedElement elem)
        {
            this.Elem = elem.SetAutoParallel(true);
        }

        public override UniversalType ConvertType(Substitutions substitutions, IExtraInfo extraInfo, MetaType type)
        {
            return HeliumLambdaToUniversalTypeConverter.Instance.ConvertType(substitutions, extraInfo, type);
        }

        /// <summary>
        /// Walks a lazy list of pairs one at a time: each pair's first half gives a recorded
        /// element, its second half is converted as itemType, then the tail recurses. An empty list
        /// completes at once, writing nothing.
        /// </summary>
        protected virtual IStackAction<LambdaVoid> ConvertStsSync(
            Substitutions substitutions,
            MetaType itemType,
            IListValue<ILambdaValue> pairList,
            IUniversalDataWriter writer)
        {
            return pairList.ReadListLazy((head, tail) => head.Continue(value =>
            {
                var pair = (ILambdaPair<ILambdaValue, ILambdaValue>)value;
                return pair.First.Continue(nextElem =>
                {
                    // A fresh converter is built so that nested sequences and trees inside this
                    // value read their states from the pair's own element rather than from Elem.
                    var converted = new HeliumLambdaToUniversalConverter((RecordedElement)nextElem).ConvertValue(false, substitutions, itemType, pair.Second, writer);
                    return converted.Continue(_ =>
                    {
                        return
                            tail.Continue(
                                tailValue => ConvertStsSync(substitutions, itemType, tailValue, writer));
                    });
                });
            }), LambdaVoid.Value.Complete());
        }

        public override IStackAction<LambdaVoid> ConvertValue(bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer)
        {
            return type.CompositeOrNamed(substitutions, (name, composite) =>
            {
                switch (name)
                {
                    case "SEQUENCE":
                        // The array is opened only once the states list is available, and closed
                        // after every item has been written, with Members[1] as the item type.
                        return Maybe.Just(
                                StackMonad.Do(thunk.StatesList(Elem)
                                    .Continue(pairList =>
                                    {
                                        writer.StartArray();
                                        return ConvertStsSync(substitutions, composite.Members[1], pairList, writer);
                                    }), _ =>
                                    {
                                        writer.EndArray();
                                    }));
                    case "TREE":
                        return Maybe.Just(
                            writer
                                .ObjectAction(thunk.CastContinue<ILambdaPair<ILambdaValue, ILambdaValue>>(pair =>
                                    writer.MemberAction(0, ConvertValue(async, substitutions, composite.Members[1], pair.First, writer))
                                        .Continue(_ => writer.MemberAction(1, pair.Second.StatesList(Elem)
                                            .Continue(childList => writer.ListAction(ConvertStsSync(substitutions, composite, childList, writer)))))))
                                .Select(_ => LambdaVoid.Value));
                    default:
                        return Maybe.Nothing<IStackAction<LambdaVoid>>();
                }
            }, name =>
            {
                if (name == "VOID")
                {
                    if(Serializer != null)
                    {
                        return Maybe.Just(thunk.Continue(val =>
                        {
                            string stringed = Serializer.Serialize(val);
                            return writer.ValueAction(stringed);
                        }));
                    }
                    // Without a serializer the value is still evaluated, but only the fixed text
                    // "Void" is written.
                    return Maybe.Just(thunk.Continue(val => writer.ValueAction("Void")));
                }
                return Maybe.Nothing<IStackAction<LambdaVoid>>();
            }).Else(() => base.ConvertValue(async, substitutions, type, thunk, writer));
        }
    }
}
