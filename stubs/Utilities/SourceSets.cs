// Stand-in for the maker's Utilities library (not available): source sets, the live read-only views
// over observable sets that the project explorer and the editor manager read, and the property
// sources made from sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    /// <summary>A live view of items: it reads its source on every enumeration and tells its changes.</summary>
    public interface ISourceSet<out T> : IObservableSet<T> { }

    public static class SourceSet
    {
        private class View<T> : ISourceSet<T>
        {
            private readonly Func<IEnumerable<T>> Items;
            private readonly Func<SetChangedEventHandler, IDisposable> Listen;
            private readonly Dictionary<SetChangedEventHandler, IDisposable> Listeners = new Dictionary<SetChangedEventHandler, IDisposable>();

            public View(Func<IEnumerable<T>> items, Func<SetChangedEventHandler, IDisposable> listen)
            {
                Items = items;
                Listen = listen;
            }

            public int Count => Items().Count();
            public bool Contains(object item) => item is T t && Items().Contains(t);
            public IImmutableCollection<T> ToImmutable() => Items().ToList().AsCollection();
            public IEnumerator<T> GetEnumerator() => Items().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            public event SetChangedEventHandler SetChanged
            {
                add => Listeners[value] = Listen(value);
                remove
                {
                    if (Listeners.TryGetValue(value, out var listener))
                    {
                        Listeners.Remove(value);
                        listener.Dispose();
                    }
                }
            }
        }

        internal static IDisposable Listen<T>(IObservableSet<T> set, SetChangedEventHandler handler)
        {
            set.SetChanged += handler;
            return new ActionDisposable(() => set.SetChanged -= handler);
        }

        internal static ISourceSet<T> Create<T>(Func<IEnumerable<T>> items, Func<SetChangedEventHandler, IDisposable> listen) => new View<T>(items, listen);

        public static ISourceSet<T> ToSourceSet<T>(this IObservableSet<T> set) => set as ISourceSet<T> ?? Create(() => set, h => Listen(set, h));

        /// <summary>Items that never change.</summary>
        public static ISourceSet<T> Units<T>(params T[] items) => Create(() => items, h => new ActionDisposable(null));
    }

    public static class SourceSetExtensions
    {
        public static ISourceSet<R> Select<T, R>(this ISourceSet<T> set, Func<T, R> select) =>
            SourceSet.Create(() => Enumerable.Select(set, select), h => SourceSet.Listen(set, h));

        public static ISourceSet<T> Where<T>(this ISourceSet<T> set, Func<T, bool> predicate) =>
            SourceSet.Create(() => Enumerable.Where(set, predicate), h => SourceSet.Listen(set, h));

        /// <summary>The items of the inner sets; a change of the outer set or of any inner set is told.</summary>
        public static ISourceSet<R> SelectMany<T, R>(this ISourceSet<T> set, Func<T, ISourceSet<R>> select) =>
            SourceSet.Create(() => Enumerable.SelectMany(set, select), h =>
            {
                var inner = new List<IDisposable>();
                void ListenInner()
                {
                    inner.ForEach(d => d.Dispose());
                    inner.Clear();
                    inner.AddRange(set.Select(item => SourceSet.Listen(select(item), h)));
                }
                SetChangedEventHandler outer = (sender, args) =>
                {
                    ListenInner();
                    h(sender, args);
                };
                var listener = SourceSet.Listen(set, outer);
                ListenInner();
                return new ActionDisposable(() =>
                {
                    listener.Dispose();
                    inner.ForEach(d => d.Dispose());
                });
            });

        /// <summary>Keeps the items of the view until disposed, read again on each change.</summary>
        public static ProducedSet<T> Produce<T>(this ISourceSet<T> set) => new ProducedSet<T>(set);
    }

    public sealed class ProducedSet<T> : ISourceSet<T>, IDisposable
    {
        private readonly ISourceSet<T> Source;
        private List<T> Items;
        public event SetChangedEventHandler SetChanged;

        public ProducedSet(ISourceSet<T> source)
        {
            Source = source;
            Items = source.ToList();
            Source.SetChanged += Source_SetChanged;
        }

        private void Source_SetChanged(object sender, ISetChangedEventArgs args)
        {
            Items = Source.ToList();
            SetChanged?.Invoke(this, args);
        }

        public int Count => Items.Count;
        public bool Contains(object item) => item is T t && Items.Contains(t);
        public IImmutableCollection<T> ToImmutable() => Items.AsCollection();
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() => Source.SetChanged -= Source_SetChanged;
    }

    public static class ObservableSetExtensions
    {
        public static IDisposable Subscribe<T>(this IObservableSet<T> set, Action<ISetChangedEventArgs> handler) =>
            SourceSet.Listen(set, (sender, args) => handler(args));

        /// <summary>The items as one value, told again on every change of the set.</summary>
        public static IPropertySource<IImmutableCollection<T>> ToPropertySource<T>(this IObservableSet<T> set)
        {
            var source = PropertySource.Create(set.ToImmutable);
            set.SetChanged += (sender, args) => source.Notify();
            return source;
        }

        private class Editable<T> : IEditableSet<T>
        {
            private readonly IObservableSet<T> Set;
            private readonly Action<T> AddItem, RemoveItem;
            private readonly Action<T, T> ReplaceItem;
            public Editable(IObservableSet<T> set, Action<T> add, Action<T> remove, Action<T, T> replace)
            {
                Set = set;
                AddItem = add;
                RemoveItem = remove;
                ReplaceItem = replace;
            }
            public int Count => Set.Count;
            public bool Contains(object item) => Set.Contains(item);
            public IImmutableCollection<T> ToImmutable() => Set.ToImmutable();
            public event SetChangedEventHandler SetChanged { add => Set.SetChanged += value; remove => Set.SetChanged -= value; }
            public void Add(T item) => AddItem(item);
            public void Remove(T item) => RemoveItem(item);
            public void Replace(T oldItem, T newItem) => ReplaceItem(oldItem, newItem);
            public IEnumerator<T> GetEnumerator() => Set.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>The set, edited through the given actions.</summary>
        public static IEditableSet<T> ToEditable<T>(this IObservableSet<T> set, Action<T> add, Action<T> remove, Action<T, T> replace) =>
            new Editable<T>(set, add, remove, replace);

        /// <summary>The set seen as a set of a wider type; items added through it must be of the narrower one.</summary>
        public static IEditableSet<TTo> Cast<TFrom, TTo>(this IEditableSet<TFrom> set) where TFrom : class, TTo =>
            new Editable<TTo>(set, item => set.Add((TFrom)item), item => set.Remove((TFrom)item), (a, b) => set.Replace((TFrom)a, (TFrom)b));
    }
}
