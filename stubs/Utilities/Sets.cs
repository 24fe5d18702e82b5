// Stand-in for the maker's Utilities library (not available): observable sets and their change
// notifications.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    public interface IImmutableCollection<out T> : IReadOnlyCollection<T> { }

    public enum SetChangedMode { Add, Remove, Replace, Reset }

    public interface ISetChangeInfo
    {
        SetChangedMode Mode { get; }
        object OldItem { get; }
        object NewItem { get; }
    }

    public interface ISetChangeInfo<out T> : ISetChangeInfo
    {
        new T OldItem { get; }
        new T NewItem { get; }
    }

    public interface ISetChangedEventArgs
    {
        IReadOnlyList<ISetChangeInfo> Changes { get; }
    }

    public delegate void SetChangedEventHandler(object sender, ISetChangedEventArgs e);

    public class SetChangedEventArgs<T> : EventArgs, ISetChangedEventArgs
    {
        public IReadOnlyList<ISetChangeInfo<T>> Changes { get; }
        IReadOnlyList<ISetChangeInfo> ISetChangedEventArgs.Changes => Changes;
        public SetChangedEventArgs(IReadOnlyList<ISetChangeInfo<T>> changes) { Changes = changes; }
    }

    public class SetChangeInfo<T> : ISetChangeInfo<T>
    {
        public SetChangedMode Mode { get; }
        public T OldItem { get; }
        public T NewItem { get; }
        object ISetChangeInfo.OldItem => OldItem;
        object ISetChangeInfo.NewItem => NewItem;
        public SetChangeInfo(SetChangedMode mode, T oldItem, T newItem) { Mode = mode; OldItem = oldItem; NewItem = newItem; }
    }

    public static class SetChangeInfo
    {
        public static ISetChangeInfo<T> Add<T>(T item) => new SetChangeInfo<T>(SetChangedMode.Add, default, item);
        public static ISetChangeInfo<T> Remove<T>(T item) => new SetChangeInfo<T>(SetChangedMode.Remove, item, default);
        public static ISetChangeInfo<T> Replace<T>(T oldItem, T newItem) => new SetChangeInfo<T>(SetChangedMode.Replace, oldItem, newItem);

        private class LazyChange<T> : ISetChangeInfo<T>
        {
            private readonly Lazy<T> Old, New;
            public SetChangedMode Mode { get; }
            public LazyChange(SetChangedMode mode, Func<T> oldItem, Func<T> newItem) { Mode = mode; Old = new Lazy<T>(oldItem); New = new Lazy<T>(newItem); }
            public T OldItem => Mode == SetChangedMode.Add ? default : Old.Value;
            public T NewItem => Mode == SetChangedMode.Remove ? default : New.Value;
            object ISetChangeInfo.OldItem => OldItem;
            object ISetChangeInfo.NewItem => NewItem;
        }

        /// <summary>A change whose items are made when first read; the item a mode has no use for is never made.</summary>
        public static ISetChangeInfo<T> Lazy<T>(SetChangedMode mode, Func<T> oldItem, Func<T> newItem) => new LazyChange<T>(mode, oldItem, newItem);

        public static ISetChangeInfo<R> Select<T, R>(ISetChangeInfo<T> change, Func<T, R> select) => Lazy(change.Mode,
            () => select(change.OldItem), () => select(change.NewItem));

        /// <summary>The change that undoes this one.</summary>
        public static ISetChangeInfo<T> Reverse<T>(this ISetChangeInfo<T> change) =>
            change.Mode == SetChangedMode.Add ? Remove(change.NewItem)
            : change.Mode == SetChangedMode.Remove ? Add(change.OldItem)
            : Replace(change.NewItem, change.OldItem);

        public static void ApplyTo<T>(this ISetChangeInfo<T> change, IEditableSet<T> set)
        {
            switch (change.Mode)
            {
                case SetChangedMode.Add: set.Add(change.NewItem); break;
                case SetChangedMode.Remove: set.Remove(change.OldItem); break;
                case SetChangedMode.Replace: set.Replace(change.OldItem, change.NewItem); break;
                default: throw new NotSupportedException("A reset cannot be applied.");
            }
        }
    }

    public interface IObservableCollection<out T> : IReadOnlyCollection<T>
    {
        IImmutableCollection<T> ToImmutable();
        event SetChangedEventHandler SetChanged;
    }

    /// <summary>A read-only set that tells when its items change.</summary>
    public interface IObservableSet<out T> : IObservableCollection<T>
    {
        bool Contains(object item);
    }

    public interface IEditable<in T>
    {
        void Add(T item);
        void Remove(T item);
    }

    public interface IReplacer<in T>
    {
        void Replace(T oldItem, T newItem);
    }

    public static class ImmutableCollection
    {
        private class Collection<T> : IImmutableCollection<T>
        {
            private readonly IReadOnlyCollection<T> Items;
            public Collection(IReadOnlyCollection<T> items) { Items = items; }
            public int Count => Items.Count;
            public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public static IImmutableCollection<T> AsCollection<T>(this IReadOnlyCollection<T> items) => new Collection<T>(items);
    }
}
