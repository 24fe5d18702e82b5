// Stand-in for the maker's Utilities library (not available): editable observable sets, properties
// that check and tell their changes, one-to-one maps, and disposables.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities
{
    /// <summary>An observable set that can be edited.</summary>
    public interface IEditableSet<T> : IObservableSet<T>, IEditable<T>, IReplacer<T> { }

    public static class ObservableSet
    {
        private class Casting<TFrom, TTo> : IEditableSet<TTo> where TTo : TFrom
        {
            private readonly IEditableSet<TFrom> Source;
            public Casting(IEditableSet<TFrom> source) { Source = source; }
            public int Count => Source.OfType<TTo>().Count();
            public bool Contains(object item) => item is TTo && Source.Contains(item);
            public IImmutableCollection<TTo> ToImmutable() => Source.OfType<TTo>().ToList().AsCollection();
            public event SetChangedEventHandler SetChanged { add => Source.SetChanged += value; remove => Source.SetChanged -= value; }
            public void Add(TTo item) => Source.Add(item);
            public void Remove(TTo item) => Source.Remove(item);
            public void Replace(TTo oldItem, TTo newItem) => Source.Replace(oldItem, newItem);
            public IEnumerator<TTo> GetEnumerator() => Source.OfType<TTo>().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>The items of the set that are of the narrower type.</summary>
        public static IEditableSet<TTo> Cast<TFrom, TTo>(IEditableSet<TFrom> source) where TTo : TFrom => new Casting<TFrom, TTo>(source);
    }

    /// <summary>A set that applies changes to its items and tells them to its observers.</summary>
    public class ObservableSetBase<T> : IObservableSet<T>
    {
        private readonly List<T> Items;
        public event SetChangedEventHandler SetChanged;

        public ObservableSetBase(IEnumerable<T> items = null) { Items = (items ?? new T[0]).ToList(); }

        public int Count => Items.Count;
        public bool Contains(object item) => item is T t && Items.Contains(t);
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IImmutableCollection<T> ToImmutable() => Items.ToList().AsCollection();

        protected void AddChange(ISetChangeInfo<T> change) => AddChanges(new[] { change });

        protected void AddChanges(IReadOnlyList<ISetChangeInfo<T>> changes)
        {
            foreach (var change in changes)
            {
                switch (change.Mode)
                {
                    case SetChangedMode.Add: Items.Add(change.NewItem); break;
                    case SetChangedMode.Remove: Items.Remove(change.OldItem); break;
                    case SetChangedMode.Replace: Items[Items.IndexOf(change.OldItem)] = change.NewItem; break;
                }
            }
            if (changes.Count > 0) SetChanged?.Invoke(this, new SetChangedEventArgs<T>(changes));
        }

        /// <summary>Removes the items in one change; the items are read before any is removed.</summary>
        public void RemoveRange(IEnumerable<T> items) => AddChanges(items.ToList().Where(Items.Contains).Select(SetChangeInfo.Remove).ToList());
    }

    /// <summary>An observable set that anyone can edit.</summary>
    public class ObservableSet<T> : ObservableSetBase<T>
    {
        public void Add(T item) => AddChange(SetChangeInfo.Add(item));
        public void Remove(T item) => AddChange(SetChangeInfo.Remove(item));
        public void Clear() => RemoveRange(this);
    }

    /// <summary>What a property's setter is given: the value now and the one asked for.</summary>
    public class PropertyChange<T>
    {
        private readonly Property<T> Owner;
        public T CurrentValue { get; }
        public T DesiredValue { get; }
        internal PropertyChange(Property<T> owner, T current, T desired) { Owner = owner; CurrentValue = current; DesiredValue = desired; }
        /// <summary>Takes the desired value and tells the subscribers.</summary>
        public void SetAndNotify() => Owner.SetAndNotify(DesiredValue);
    }

    public interface IProperty<T> : IPropertySource<T>
    {
        new T Value { get; set; }
    }

    public class Property<T> : IProperty<T>
    {
        private T _Value;
        private readonly Action<PropertyChange<T>> Setter;
        private event Action<T> Changed;
        public Property(T value, Action<PropertyChange<T>> setter) { _Value = value; Setter = setter; }
        public T Value { get => _Value; set => Setter(new PropertyChange<T>(this, _Value, value)); }
        internal void SetAndNotify(T value)
        {
            _Value = value;
            Changed?.Invoke(value);
        }
        public IDisposable Subscribe(Action<T> handler)
        {
            Changed += handler;
            return new ActionDisposable(() => Changed -= handler);
        }
    }

    public static class Property
    {
        /// <summary>The setter decides whether and how a new value is taken.</summary>
        public static IProperty<T> FromValue<T>(T value, Action<PropertyChange<T>> setter) => new Property<T>(value, setter);

        /// <summary>Check may refuse a value by throwing; changed runs after a new value is taken.</summary>
        public static IProperty<T> FromValue<T>(T value, Action<T> check, Action<T> changed) => new Property<T>(value, change =>
        {
            check(change.DesiredValue);
            change.SetAndNotify();
            changed(change.DesiredValue);
        });
    }

    /// <summary>A one-to-one map that is never changed in place.</summary>
    public interface IImmutableBijection<L, R> : IEnumerable<KeyValuePair<L, R>>
    {
        bool ContainsLeft(L left);
        bool TryGetRight(L left, out R right);
        IImmutableBijection<L, R> SetRight(L left, R right);
        IImmutableBijection<L, R> Add(L left, R right);
        IImmutableBijection<L, R> RemoveByLeft(L left);
    }

    public static class ImmutableBijection
    {
        private class Of<L, R> : IImmutableBijection<L, R>
        {
            private readonly ImmutableDictionary<L, R> Items;
            public Of(ImmutableDictionary<L, R> items) { Items = items; }
            public bool ContainsLeft(L left) => Items.ContainsKey(left);
            public bool TryGetRight(L left, out R right) => Items.TryGetValue(left, out right);
            public IImmutableBijection<L, R> SetRight(L left, R right) => new Of<L, R>(Items.SetItem(left, right));
            public IImmutableBijection<L, R> Add(L left, R right) => new Of<L, R>(Items.Add(left, right));
            public IImmutableBijection<L, R> RemoveByLeft(L left) => new Of<L, R>(Items.Remove(left));
            public IEnumerator<KeyValuePair<L, R>> GetEnumerator() => Items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public static IImmutableBijection<L, R> Create<L, R>() => new Of<L, R>(ImmutableDictionary<L, R>.Empty);
        public static IImmutableBijection<L, R> ToImmutableBijection<L, R>(this ImmutableDictionary<L, R>.Builder builder) => new Of<L, R>(builder.ToImmutable());
    }

    /// <summary>What to do when a transaction commits or rolls back.</summary>
    public class TransactionHandlers
    {
        public readonly Action OnCommitAction;
        public readonly Action OnRollbackAction;
        public TransactionHandlers(Action onCommit = null, Action onRollback = null) { OnCommitAction = onCommit; OnRollbackAction = onRollback; }
        public static TransactionHandlers OnCommit(Action action) => new TransactionHandlers(onCommit: action);
        public static TransactionHandlers OnRollback(Action action) => new TransactionHandlers(onRollback: action);
    }

    public class ExplicitDisposable : IDisposable
    {
        private Action OnDispose;
        public ExplicitDisposable(Action onDispose) { OnDispose = onDispose; }
        public static ExplicitDisposable Create(Action onDispose) => new ExplicitDisposable(onDispose);
        public void Dispose() => Interlocked.Exchange(ref OnDispose, null)?.Invoke();
    }

    /// <summary>Runs its action once, whichever thread disposes it first.</summary>
    public class ConcurrentDisposable : IDisposable
    {
        private Action OnDispose;
        public ConcurrentDisposable(Action onDispose) { OnDispose = onDispose; }
        public bool Disposed => OnDispose == null;
        public void Dispose() => Interlocked.Exchange(ref OnDispose, null)?.Invoke();
    }

    /// <summary>Lends its resources one at a time to whoever waits for one.</summary>
    public class SemaphoreQueue<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> Free;
        private readonly SemaphoreSlim Semaphore;
        private readonly int Total;
        private bool Finished;

        public SemaphoreQueue(T[] resources)
        {
            Free = new ConcurrentQueue<T>(resources);
            Total = resources.Length;
            Semaphore = new SemaphoreSlim(resources.Length);
        }

        /// <summary>Waits for a free resource; nothing once the queue is finished.</summary>
        public IMaybe<SemaphoreQueueItem<T>> Wait()
        {
            Semaphore.Wait();
            if (Finished || !Free.TryDequeue(out var resource))
            {
                Semaphore.Release();
                return Maybe.Nothing<SemaphoreQueueItem<T>>();
            }
            return Maybe.Just(new SemaphoreQueueItem<T>(resource, () => { Free.Enqueue(resource); Semaphore.Release(); }));
        }

        /// <summary>Stops lending and waits until every resource is back.</summary>
        public Task Finish() => Task.Run(() =>
        {
            Finished = true;
            while (Free.Count < Total) Thread.Sleep(10);
        });

        public void Dispose() => Semaphore.Dispose();
    }

    public class SemaphoreQueueItem<T> : IDisposable
    {
        public T Resource { get; }
        private readonly ExplicitDisposable Release;
        public SemaphoreQueueItem(T resource, Action release) { Resource = resource; Release = new ExplicitDisposable(release); }
        public void Dispose() => Release.Dispose();
    }
}
