/*
 * Writes a SEQUENCE value as a universal array and records, in order, each element the sequence
 * visits. ConvertValue gets a list of pairs from the thunk's states relative to the root element
 * and opens an array. It then hands the list to a recursive walker and closes the array once the
 * walk finishes. For each pair, the walker evaluates the first half to an element and saves it. It
 * then writes the second half through a Helium converter bound to that element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

using H = HeliumExtensionsCore;

namespace CefSharpScraper.Lambda
{
    public class SequenceLambdaToUniversalConverter
    {
        /// <summary>
        /// Holds the elements saved by the walker in visit order. The list grows during a
        /// conversion, so it is complete only after the returned action finishes.
        /// </summary>
        public ICountable<RecordedElement> Elements => _Elements.AsCountable();
        /// <summary>
        /// Root element from which the sequence's states are enumerated.
        /// </summary>
        private readonly RecordedElement Elem;
        private readonly List<RecordedElement> _Elements = new List<RecordedElement>();

        public SequenceLambdaToUniversalConverter(RecordedElement elem)
        {
            Elem = elem;
        }
        
        /// <summary>
        /// Walks the pair list recursively. The tail is read only after the head's value has been
        /// written, so array entries and saved elements stay in list order. An empty list completes
        /// at once.
        /// </summary>
        protected IStackAction<LambdaVoid> ConvertStsSyncAndSaveElement(Substitutions substitutions, MetaType itemType, IListValue<ILambdaValue> pairList, IUniversalDataWriter writer)
        {
            return ListValue.ReadListLazy
            (
                pairList,
                (head, tail) => StackMonad.Continue
                (
                    head,
                    value =>
                    {
                        var pair = (ILambdaPair<ILambdaValue, ILambdaValue>)value;
                        return StackMonad.Continue
                        (
                            pair.First,
                            nextElem =>
                            {
                                // The element is saved, with its cache cleared, before its value
                                // is written.
                                _Elements.Add((nextElem as RecordedElement)?.ClearCache());
                                return StackMonad.Continue
                                (
                                    new HeliumLambdaToUniversalConverter((RecordedElement)nextElem).ConvertValue
                                    (
                                        false, substitutions, itemType, pair.Second, writer
                                    ),
                                    _ =>
                                    StackMonad.Continue
                                    (
                                        tail,
                                        tailValue => ConvertStsSyncAndSaveElement(substitutions, itemType, tailValue, writer)
                                    )
                                );
                            }
                        );
                    }
                ),
                StackMonad.Complete(LambdaVoid.Value)
            );
        }
        
        public IStackAction<LambdaVoid> ConvertValue
        (
            bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer
        ) => type.CompositeOrNamed
        (
            substitutions,
            (name, composite) =>
            {
                // Only a composite named SEQUENCE is handled. Any other composite or named type
                // yields Nothing, and ElseThrow then raises InvalidOperationException.
                if(name == "SEQUENCE")
                return StackMonad.Do
                (
                    StackMonad.Continue
                    (
                        thunk.StatesList(Elem),
                        pairList =>
                        {
                            writer.StartArray();
                            // The item type is the composite's second member.
                            return ConvertStsSyncAndSaveElement(substitutions, composite.Members[1], pairList, writer);
                        }
                    ),
                    _ => writer.EndArray()
                ).Just();
                
                return Maybe.Nothing<IStackAction<LambdaVoid>>();
            },
            name => Maybe.Nothing<IStackAction<LambdaVoid>>()
        ).ElseThrow(() => new InvalidOperationException("Type must be a sequence."));
    }
}
