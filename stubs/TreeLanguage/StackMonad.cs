// Stand-in for the maker's TreeLanguage library (not available): the stack monad, the lazy
// computations that the language's values and built-ins are made of. Written for real from how the
// program uses it: an action runs against a context and a cancellation token and ends with a value,
// an error, or nothing (cancelled).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utilities;

namespace TreeLanguage.Utils
{
    /// <summary>The object a run is for; the program's contexts implement it.</summary>
    public interface IStackMonadContext { }

    /// <summary>What one run of an action has: its context and its cancellation token.</summary>
    public sealed class StackRun
    {
        public readonly IStackMonadContext UserContext;
        public readonly CancellationToken Token;
        public StackRun(IStackMonadContext userContext, CancellationToken token) { UserContext = userContext; Token = token; }
    }

    /// <summary>The end of a run: a value, an error, or neither (the run was cancelled).</summary>
    public interface IStackResult<out T>
    {
        bool HasValue { get; }
        bool HasError { get; }
        T Value { get; }
        /// <summary>Null when the run ended empty.</summary>
        Exception Error { get; }
    }

    public sealed class StackResult<T> : IStackResult<T>
    {
        public static readonly StackResult<T> Empty = new StackResult<T>(false, default, null);
        private readonly T _Value;
        public bool HasValue { get; }
        public bool HasError => Error != null;
        public Exception Error { get; }
        public T Value => HasValue ? _Value : throw new InvalidOperationException("The action has no value.", Error);
        private StackResult(bool hasValue, T value, Exception error) { HasValue = hasValue; _Value = value; Error = error; }
        public static StackResult<T> Of(T value) => new StackResult<T>(true, value, null);
        public static StackResult<T> Failed(Exception error) => new StackResult<T>(false, default, error);
    }

    /// <summary>A lazy computation that ends with a T.</summary>
    public interface IStackAction<out T>
    {
        IStackResult<T> Evaluate(StackRun run);
    }

    /// <summary>An error raised inside a run, carrying the error of the action that failed.</summary>
    public class StackMonadException : Exception
    {
        public readonly Exception StackError;
        public StackMonadException(Exception stackError) : base(stackError.Message, stackError) { StackError = stackError; }
    }

    public static class StackMonad
    {
        private sealed class Act<T> : IStackAction<T>
        {
            private readonly Func<StackRun, IStackResult<T>> Body;
            public Act(Func<StackRun, IStackResult<T>> body) { Body = body; }
            public IStackResult<T> Evaluate(StackRun run) => Body(run);
        }

        private static IStackAction<T> Make<T>(Func<StackRun, IStackResult<T>> body) => new Act<T>(body);

        /// <summary>Runs the action, turning a thrown exception into a failed result.</summary>
        private static IStackResult<T> Safe<T>(IStackAction<T> action, StackRun run)
        {
            try
            {
                if (action == null) return StackResult<T>.Empty;
                return action.Evaluate(run) ?? StackResult<T>.Empty;
            }
            catch (Exception ex)
            {
                return StackResult<T>.Failed(ex);
            }
        }

        public static IStackAction<T> Complete<T>(T value) => Make(_ => StackResult<T>.Of(value));
        public static IStackAction<T> Fail<T>(Exception error) => Make(_ => StackResult<T>.Failed(error));
        public static IStackAction<T> Empty<T>() => Make(_ => StackResult<T>.Empty);

        public static IStackAction<T> CompleteOrFail<T>(Func<T> func) => Make(_ =>
        {
            try { return StackResult<T>.Of(func()); }
            catch (Exception ex) { return StackResult<T>.Failed(ex); }
        });

        /// <summary>Builds the action only when it runs.</summary>
        public static IStackAction<T> Replace<T>(IStackAction<T> action) => action;
        public static IStackAction<T> Replace<T>(Func<IStackAction<T>> make) => Make(run => Safe(make(), run));
        public static IStackAction<T> Replace<T>(Func<CancellationToken, IStackAction<T>> make) => Make(run => Safe(make(run.Token), run));
        public static IStackAction<T> Replace<T>(Func<CancellationToken, StackRun, IStackAction<T>> make, string name = null) => Make(run => Safe(make(run.Token, run), run));

        public static IStackAction<IStackMonadContext> GetContext() => Make(run => StackResult<IStackMonadContext>.Of(run.UserContext));

        public static IStackAction<R> Continue<T, R>(IStackAction<T> action, Func<T, IStackAction<R>> next) => Make(run =>
        {
            var result = Safe(action, run);
            if (!result.HasValue) return result.Error == null ? StackResult<R>.Empty : StackResult<R>.Failed(result.Error);
            if (run.Token.IsCancellationRequested) return StackResult<R>.Empty;
            try { return Safe(next(result.Value), run); }
            catch (Exception ex) { return StackResult<R>.Failed(ex); }
        });

        /// <summary>With onError set, a failure of the action goes to it instead of failing the run.</summary>
        public static IStackAction<R> Continue<T, R>(IStackAction<T> action, Func<T, IStackAction<R>> next, Func<Exception, IStackAction<R>> onError) =>
            onError == null ? action.Continue(next) : Make(run =>
            {
                var result = Safe(action, run);
                if (result.HasValue) return Safe(next(result.Value), run);
                return result.Error == null ? StackResult<R>.Empty : Safe(onError(result.Error), run);
            });

        public static IStackAction<R> Select<T, R>(IStackAction<T> action, Func<T, R> select) => action.Continue(value => Complete(select(value)));

        public static IStackAction<R> SelectMany<T, C, R>(IStackAction<T> action, Func<T, IStackAction<C>> next, Func<T, C, R> select) =>
            action.Continue(value => next(value).Select(c => select(value, c)));

        public static IStackAction<R> SelectMany<T, R>(IStackAction<T> action, Func<T, IStackAction<R>> next) => action.Continue(next);

        public static IStackAction<R> Cast<R>(IStackAction<object> action) => action.Select(value => (R)value);

        /// <summary>Runs after on success and keeps the value.</summary>
        public static IStackAction<T> Do<T>(IStackAction<T> action, Action<T> after) => action.Select(value =>
        {
            after(value);
            return value;
        });

        /// <summary>Runs the cleanup however the action ends.</summary>
        public static IStackAction<T> Finally<T>(IStackAction<T> action, System.Action cleanup) => Make(run =>
        {
            try { return Safe(action, run); }
            finally { cleanup(); }
        });

        /// <summary>Runs the actions in order; the result holds their values.</summary>
        public static IStackAction<ICountable<T>> Sequence<T>(ILinkedList<IStackAction<T>> actions) => Make(run =>
        {
            var values = new List<T>();
            foreach (var action in actions)
            {
                var result = Safe(action, run);
                if (!result.HasValue) return result.Error == null ? StackResult<ICountable<T>>.Empty : StackResult<ICountable<T>>.Failed(result.Error);
                values.Add(result.Value);
            }
            return StackResult<ICountable<T>>.Of(values.AsCountable());
        });

        public static IStackAction<R> AsyncSelect<T, R>(IStackAction<T> action, Func<T, Task<R>> select, string name = null) =>
            action.Continue(value => CompleteOrFail(() =>
            {
                try { return select(value).Result; }
                catch (AggregateException ex) { throw ex.Flatten().InnerException; }
            }));

        public static IStackResult<T> Run<T>(IStackAction<T> action, IStackMonadContext context, CancellationToken token) =>
            Safe(action, new StackRun(context, token));

        public static Task<IStackResult<T>> RunWithAsyncSupport<T>(IStackAction<T> action, IStackMonadContext context, CancellationToken token) =>
            Task.Run(() => Run(action, context, token));

        public static Task<IStackResult<T>> RunAsync<T>(this IStackAction<T> action, IStackMonadContext context, CancellationToken token) =>
            RunWithAsyncSupport(action, context, token);

        /// <summary>The error's message with the messages of its inner errors, one per line.</summary>
        public static string Stringify(this Exception error) =>
            error.InnerException == null ? error.Message : error.Message + Environment.NewLine + error.InnerException.Stringify();

        public static string IndentDown(this string text, string indent) => Environment.NewLine + indent + text.Replace(Environment.NewLine, Environment.NewLine + indent);

        /// <summary>Tells what ended a run that has no value.</summary>
        public static R ReadException<R>(this Exception error, Func<R> onEmpty, Func<StackMonadException, R> onStackError, Func<Exception, R> onException) =>
            error == null ? onEmpty() : error is StackMonadException sme ? onStackError(sme) : onException(error);
    }

    /// <summary>The stack monad's operations as extension methods.</summary>
    public static class StackActions
    {
        public static IStackAction<T> Fail<T>(this Exception error) => StackMonad.Fail<T>(error);
        public static IStackAction<R> Continue<T, R>(this IStackAction<T> action, Func<T, IStackAction<R>> next) => StackMonad.Continue(action, next);
        public static IStackAction<R> Continue<T, R>(this IStackAction<T> action, Func<T, IStackAction<R>> next, Func<Exception, IStackAction<R>> onError) => StackMonad.Continue(action, next, onError);
        public static IStackAction<R> Select<T, R>(this IStackAction<T> action, Func<T, R> select) => StackMonad.Select(action, select);
        public static IStackAction<R> SelectMany<T, C, R>(this IStackAction<T> action, Func<T, IStackAction<C>> next, Func<T, C, R> select) => StackMonad.SelectMany(action, next, select);
        public static IStackAction<R> SelectMany<T, R>(this IStackAction<T> action, Func<T, IStackAction<R>> next) => StackMonad.SelectMany(action, next);
        public static IStackAction<R> Cast<R>(this IStackAction<object> action) => StackMonad.Cast<R>(action);
        public static IStackAction<T> Do<T>(this IStackAction<T> action, Action<T> after) => StackMonad.Do(action, after);
        public static IStackAction<T> Finally<T>(this IStackAction<T> action, System.Action cleanup) => StackMonad.Finally(action, cleanup);
        public static IStackAction<R> AsyncSelect<T, R>(this IStackAction<T> action, Func<T, Task<R>> select, string name = null) => StackMonad.AsyncSelect(action, select, name);
    }

    /// <summary>Runs one action at a time and can be cancelled from outside.</summary>
    public class AsyncStackMonadTask<T> : IDisposable
    {
        private readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        public void Cancel() => Cancellation.Cancel();
        public Task<IStackResult<T>> RunAllAsync(IStackAction<T> action, IStackMonadContext context) => StackMonad.RunWithAsyncSupport(action, context, Cancellation.Token);
        public void Dispose() => Cancellation.Dispose();
    }
}
