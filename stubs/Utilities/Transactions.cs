// Stand-in for the maker's Utilities library (not available): transactions over a manager that
// begins, commits and rolls back, and a pile of pending requests.
using System;
using System.Collections.Generic;

namespace Utilities
{
    public interface IUnsafeTransactionManager
    {
        void BeginTransaction(Transaction transaction);
        void CommitTransaction();
        void RollbackTransaction();
    }

    /// <summary>A manager that does nothing, for transactions that only need their lock.</summary>
    public class DummyUnsafeTransactionManager : IUnsafeTransactionManager
    {
        public void BeginTransaction(Transaction transaction) { }
        public void CommitTransaction() { }
        public void RollbackTransaction() { }
    }

    /// <summary>
    /// Begins at construction; disposing it without a commit rolls it back. Disposed is raised
    /// once, after either.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly IUnsafeTransactionManager Manager;
        public readonly object State;
        private bool Committed;
        private bool IsDisposed;

        public event EventHandler Disposed;

        public Transaction(IUnsafeTransactionManager manager, object state)
        {
            Manager = manager;
            State = state;
            Manager.BeginTransaction(this);
        }

        public void Commit()
        {
            if (Committed || IsDisposed) throw new InvalidOperationException("The transaction has already ended.");
            Manager.CommitTransaction();
            Committed = true;
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            try
            {
                if (!Committed) Manager.RollbackTransaction();
            }
            finally
            {
                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class TransactionCompleteEventArgs : EventArgs
    {
        public readonly bool Succeeded;
        public TransactionCompleteEventArgs(bool succeeded) { Succeeded = succeeded; }
    }

    /// <summary>Runs actions as transactions and tells when each one ends.</summary>
    public interface ITransactionManager
    {
        event EventHandler<TransactionCompleteEventArgs> TransactionComplete;
        void PerformTransaction(Action action, params TransactionHandlers[] handlers);
    }

    public static class TransactionManager
    {
        public static void PerformTransaction(ITransactionManager manager, Action action, TransactionHandlers handlers) =>
            manager.PerformTransaction(action, handlers == null ? new TransactionHandlers[0] : new[] { handlers });
    }

    /// <summary>Disposables and actions run together when the set is disposed or emptied.</summary>
    public class DisposableSet : IDisposable
    {
        private readonly List<IDisposable> Items = new List<IDisposable>();
        public void Add(IDisposable item) => Items.Add(item);
        public void Add(Action onDispose) => Items.Add(new ActionDisposable(onDispose));
        public void AddRange(params IDisposable[] items) => Items.AddRange(items);

        public void RemoveAndDisposeAll()
        {
            var items = Items.ToArray();
            Items.Clear();
            foreach (var item in items) item.Dispose();
        }

        public void Dispose() => RemoveAndDisposeAll();
    }

    /// <summary>Counts the requests that are not disposed yet.</summary>
    public class RequestPile
    {
        private int Pending;
        public bool IsEmpty => Pending == 0;

        public IDisposable CreateRequest()
        {
            System.Threading.Interlocked.Increment(ref Pending);
            return new ActionDisposable(() => System.Threading.Interlocked.Decrement(ref Pending));
        }
    }

    /// <summary>The result of a function that returns nothing.</summary>
    public sealed class Void
    {
        public static readonly Void Instance = new Void();
        private Void() { }
    }

    public static class Actions
    {
        public static Action Empty() => () => { };
        public static Action<A, B> Empty<A, B>() => (a, b) => { };
    }

    public static class Functions
    {
        public static Func<T, Void> MakeVoidFunc<T>(this Action<T> action) => t =>
        {
            action(t);
            return Void.Instance;
        };
    }
}
