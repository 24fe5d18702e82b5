/*
 * These helpers force lazy lambda values to be fully evaluated and do that for many values in
 * parallel. DeepEval writes a value out as JSON, which forces every part of it, and then returns a
 * deferred read of that JSON. DeepEvalTasks turns the items into a linked list of ParallelTask
 * records and starts a chain. Each task gets its own sub-context from a shared factory, starts the
 * next task, and then runs DeepEval. A background watcher disposes the factory once every task has
 * finished or the abort token fires. The remaining methods read a states pair: its First holds a
 * function that yields a list, and its Second holds a boolean.
 */
using CefSharpScraper.Data;
using CefSharpScraper.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public static class StackMonadExtensions
    {
        /// <summary>
        /// When true, the write action runs through RunWithAsyncSupport and the caller blocks on
        /// its Result. Otherwise StackMonad.Run runs it synchronously.
        /// </summary>
        public static bool AllowAsyncActions = false;

        /// <summary>
        /// If the token is cancelled after the run, Empty is returned whatever the result was. On
        /// failure the error is mapped three ways: an empty error gives Empty, a stack error gives
        /// Fail with its StackError, and any other exception gives Fail with that exception.
        /// </summary>
        public static IStackAction<ILambdaValue> DeepEval(this IStackAction<ILambdaValue> thunk, MetaType type, IExtraInfo extraInfo, IScraperContext context, HeliumConverter converter, CancellationToken abortToken)
        {
            var universalType = converter.ConvertType(Substitutions.Empty, extraInfo, type);

            using (var sw = new System.IO.StringWriter())
            {
                using (var jd = new JSONDataWriter(sw, universalType))
                {
                    var toUniversal = new SequenceLambdaToUniversalConverter(converter.ToUniversal.Elem);
                    var writeAction = toUniversal.ConvertValue(false, Substitutions.Empty, type, thunk, jd);

                    var result = AllowAsyncActions ? StackMonad.RunWithAsyncSupport(writeAction, context, abortToken).Result : StackMonad.Run(writeAction, context, abortToken);

                    if (!abortToken.IsCancellationRequested)
                    {
                        if (result.HasValue)
                        {
                            // The JSON text is kept in context temporary data because the
                            // StringWriter is disposed when this method returns. The returned
                            // action reads the text back later.
                            var tempData = context.TemporaryData.CreateData();
                            tempData.SetValue(sw.ToString());
                            // The writing converter's Elements are passed as a linked list to the
                            // reading converter. Replace delays the conversion back to a lambda
                            // value until the returned action is run.
                            var toLambda = new SequenceUniversalToLambdaConverter(converter.ToLambda, toUniversal.Elements.AsLinkedList());
                            return StackMonad.Replace(() => toLambda.ConvertValue(Substitutions.Empty, type, new JSONDataReader(tempData.GetValue(), universalType)));
                        }
                        else
                            return StackMonad.ReadException(result.Error,
                                () => StackMonad.Empty<ILambdaValue>(),
                                sme => StackMonad.Fail<ILambdaValue>(sme.StackError),
                                ex => StackMonad.Fail<ILambdaValue>(ex));
                    }

                    return StackMonad.Empty<ILambdaValue>();
                }
            }
        }

        /// <summary>
        /// Links one thunk and its converter to the completion source whose Task the lazy result
        /// list waits on.
        /// </summary>
        private class ParallelTask
        {
            public readonly IStackAction<ILambdaValue> Thunk;
            public readonly HeliumConverter Converter;
            public readonly TaskCompletionSource<IStackAction<ILambdaValue>> Source;

            public ParallelTask(IStackAction<ILambdaValue> thunk, HeliumConverter converter, TaskCompletionSource<IStackAction<ILambdaValue>> source)
            {
                Thunk = thunk;
                Converter = converter;
                Source = source;
            }
        }

        /// <summary>
        /// Starts the head task on the thread pool, and each task starts the tail after it has its
        /// sub-context. For items A, B, C, this means A waits for a sub-context and then starts B,
        /// B waits and then starts C. Sub-contexts are therefore requested in list order. On every
        /// path the tail is started once and Source is completed.
        /// </summary>
        private static void SetTaskResult(ScraperContext.ContextFactory factory, ILinkedList<ParallelTask> node, MetaType type, IExtraInfo extraInfo, IScraperContext context, CancellationToken abortToken)
        {
            if (node.IsEmpty)
                return;

            var t = node.Head;
            var tail = node.Tail;
            Task.Run(() =>
            {
                if (abortToken.IsCancellationRequested)
                {
                    SetTaskResult(factory, tail, type, extraInfo, context, abortToken);
                    t.Source.TrySetResult(StackMonad.Empty<ILambdaValue>());
                    return;
                }

                if (!context.CanCreateSubcontext)
                {
                    SetTaskResult(factory, tail, type, extraInfo, context, abortToken);
                    // No sub-context can be made, so the thunk is handed back unevaluated for the
                    // consumer to run.
                    t.Source.TrySetResult(t.Thunk);
                    return;
                }

                var tailStarted = false;
                try
                {
                    using (var subContext = factory.WaitForSubcontext().ElseNull())
                    {
                        SetTaskResult(factory, tail, type, extraInfo, context, abortToken);
                        tailStarted = true;
                        try
                        {
                            // A null sub-context from ElseNull, or an abort, gives Empty instead
                            // of an evaluation.
                            if (subContext != null && !abortToken.IsCancellationRequested)
                            {
                                var result = t.Thunk.DeepEval(type, extraInfo, subContext, t.Converter, abortToken);
                                t.Source.TrySetResult(result);
                            }
                            else
                                t.Source.TrySetResult(StackMonad.Empty<ILambdaValue>());
                        }
                        catch (Exception ex)
                        {
                            // Catches failures of DeepEval itself; the error surfaces when the
                            // list element's Task.Result is read.
                            t.Source.TrySetException(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when getting or disposing the sub-context throws. The tail is
                    // started here unless it was before the throw.
                    if (!tailStarted) SetTaskResult(factory, tail, type, extraInfo, context, abortToken);
                    // If the sub-context's dispose threw after the result was set, TrySetException
                    // does nothing.
                    t.Source.TrySetException(ex);
                }
            });
        }

        /// <summary>
        /// Throws when the context cannot create sub-contexts. When WaitForFactory yields no
        /// factory, the result has one Empty action per item and no work is started.
        /// </summary>
        public static IListValue<ILambdaValue> DeepEvalTasks(this ICountable<(IStackAction<ILambdaValue> thunk, HeliumConverter converter)> items, MetaType type, IExtraInfo extraInfo, IScraperContext context, CancellationToken abortToken)
        {
            if (!context.CanCreateSubcontext)
                throw new InvalidOperationException("Cannot create sub-context.");

            var factory = context.WaitForFactory(abortToken);

            if (!factory.HasValue)
                return new LazyLambdaCountable<ILambdaValue>(items.SelectEager(_ => StackMonad.Empty<ILambdaValue>()), 0);

            var parallelTasks = LinkedList.FromEnumerable(items.Select(item => new ParallelTask(item.thunk, item.converter, new TaskCompletionSource<IStackAction<ILambdaValue>>())));
            var taskList = parallelTasks.Select(f => f.Source.Task).ToList();
            // The watcher keeps the factory alive while any task is pending. WaitAny's index
            // refers to the snapshot, which matches taskList because only this loop changes the
            // list. Cancelling the token ends the wait, and finally disposes the factory in either
            // case.
            Task.Run(() =>
            {
                try
                {
                    while (taskList.Count > 0)
                    {
                        int index;
                        {
                            var snapshot = taskList.ToArray();
                            index = Task.WaitAny(snapshot, abortToken);
                        }
                        taskList.RemoveAt(index);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected
                }
                finally
                {
                    factory.Value.Dispose();
                }
            });

            // The chain is only started here, so the list below is returned straight away while
            // the tasks run.
            SetTaskResult(factory.Value, parallelTasks, type, extraInfo, context, abortToken);

            return ToLazyList(parallelTasks);
        }

        /// <summary>
        /// Reads the states value as a pair and applies its First, a function, to elem. The result
        /// is cast to a list.
        /// </summary>
        public static IStackAction<IListValue<ILambdaValue>> StatesList(this IStackAction<ILambdaValue> statesThunk, RecordedElement elem)
        {
            return statesThunk.Continue(pair =>
            {
                return ((ILambdaPair<ILambdaValue, ILambdaValue>)pair).First.Continue(func =>
                {
                    return LambdaFunctionHelpers.ApplyToSingle((ILambdaFunction)func, elem).Cast<IListValue<ILambdaValue>>();
                });
            });
        }

        /// <summary>
        /// Builds on StatesList and recasts each element's First to a RecordedElement, keeping
        /// Second unchanged.
        /// </summary>
        public static IStackAction<IListValue<ILambdaPair<RecordedElement, ILambdaValue>>> StatePairList(this IStackAction<ILambdaValue> statesThunk, RecordedElement elem)
        {
            return StatesList(statesThunk, elem).Continue(list =>
            {
                return list.ListSelect(value =>
                {
                    var pair = (ILambdaPair<ILambdaValue, ILambdaValue>)value;
                    return LambdaPair.Create(pair.First.Cast<RecordedElement>(), pair.Second);
                });
            });
        }

        /// <summary>
        /// The parallel flag is the Second half of the states pair.
        /// </summary>
        public static IStackAction<ILiteralValue<bool>> StatesIsParallel(this IStackAction<ILambdaValue> statesThunk, RecordedElement elem)
        {
            return statesThunk.Continue(pair =>
            {
                return ((ILambdaPair<ILambdaValue, ILambdaValue>)pair).Second.Cast<ILiteralValue<bool>>();
            });
        }

        private static IListValue<ILambdaValue> ToLazyList(ILinkedList<ParallelTask> parallelTasks)
        {
            if (parallelTasks.IsEmpty)
                return NilList<ILambdaValue>.Instance;

            // Each head blocks on its task only when the element is forced. The tail is built only
            // when it is reached, one cons cell per ParallelTask. A task completed with an
            // exception rethrows it, wrapped in an AggregateException by Task.Result.
            return new ConsList<ILambdaValue>(StackMonad.Replace(() => parallelTasks.Head.Source.Task.Result), StackMonad.Replace(() => StackMonad.Complete<IListValue<ILambdaValue>>(ToLazyList(parallelTasks.Tail))));
        }
    }
}
