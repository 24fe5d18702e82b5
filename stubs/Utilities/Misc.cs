// Stand-in for the maker's Utilities library (not available): small helpers for tasks, sequences,
// temporary folders, exceptions and optional values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities
{
    public static class Tasks
    {
        /// <summary>Lets a task run on without waiting for it; its failure is logged.</summary>
        public static void Forget(this Task task) => task?.ContinueWith(t => SimpleLog.Log(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>A task that ends when the event is first raised.</summary>
        public static Task WaitForEvent(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe)
        {
            var source = new TaskCompletionSource<bool>();
            EventHandler handler = null;
            handler = (s, e) =>
            {
                unsubscribe(handler);
                source.TrySetResult(true);
            };
            subscribe(handler);
            return source.Task;
        }
    }

    public static class MathUtils
    {
        private static readonly Random Random = new Random();

        /// <summary>Letters and digits picked at random.</summary>
        public static string RandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            lock (Random) return new string(Enumerable.Range(0, length).Select(_ => chars[Random.Next(chars.Length)]).ToArray());
        }
    }

    public static class Extensions
    {
        /// <summary>Calls until the result is accepted, pausing between calls.</summary>
        public static async Task<T> TaskCallUntil<T>(Func<Task<T>> call, Func<T, bool> accept)
        {
            while (true)
            {
                var result = await call();
                if (accept(result)) return result;
                await Task.Delay(100);
            }
        }
    }

    /// <summary>Runs the jobs given to it one after another, in the order given.</summary>
    public class TaskQueue
    {
        private Task Last = Task.CompletedTask;
        private readonly object Lock = new object();

        /// <summary>The task of this job; a failed job does not stop the ones after it.</summary>
        public Task Enqueue(Func<CancellationToken, Task> job)
        {
            lock (Lock)
            {
                var next = Last.ContinueWith(_ => job(CancellationToken.None), TaskScheduler.Default).Unwrap();
                Last = next;
                return next;
            }
        }
    }

    public static class Enumerables
    {
        public static IEnumerable<T> Units<T>(params T[] items) => items;
        public static IEnumerable<T> Concat<T>(params IEnumerable<T>[] sequences) => sequences.SelectMany(s => s);
        public static ICountable<R> SelectEager<T, R>(this IEnumerable<T> items, Func<T, R> select) => items.Select(select).ToCountable();
    }

    /// <summary>A new empty folder, deleted with what it holds when disposed.</summary>
    public class TempFolder : IDisposable
    {
        public string FolderPath { get; }
        public TempFolder()
        {
            FolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(FolderPath);
        }
        public void Dispose()
        {
            try { Directory.Delete(FolderPath, true); } catch (IOException) { }
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>Runs the action; an exception is logged, not thrown.</summary>
        public static void LogException(Action action)
        {
            try { action(); }
            catch (Exception ex) { SimpleLog.Log(ex); }
        }

        /// <summary>Runs the action; an exception is logged under this message.</summary>
        public static void LogException(this string message, Action action)
        {
            try { action(); }
            catch (Exception ex) { SimpleLog.Log(new Exception(message, ex)); }
        }

        /// <summary>The message of the innermost exception.</summary>
        public static string FirstMessage(this Exception exception)
        {
            while (exception.InnerException != null && !(exception is AggregateException)) exception = exception.InnerException;
            return exception is AggregateException aggregate ? aggregate.Flatten().InnerException?.Message ?? aggregate.Message : exception.Message;
        }
    }

    public static class Objects
    {
        public static T As<T>(this object value) => (T)value;
        public static IMaybe<T> Just<T>(this T value) => Maybe.Just(value);
        public static IMaybe<T> WhenNotNull<T>(this T value) where T : class => value == null ? Maybe.Nothing<T>() : Maybe.Just(value);
    }

    public static class MaybeExtensions
    {
        public static T ElseNull<T>(this IMaybe<T> maybe) where T : class => maybe.HasValue ? maybe.Value : null;
        public static T ElseThrow<T>(this IMaybe<T> maybe, Func<Exception> error) => maybe.HasValue ? maybe.Value : throw error();
        public static void Then<T>(this IMaybe<T> maybe, Action<T> action) => maybe.Do(action);
        public static IMaybe<T> Do<T>(this IMaybe<T> maybe, Action<T> action)
        {
            if (maybe.HasValue) action(maybe.Value);
            return maybe;
        }
    }
}
