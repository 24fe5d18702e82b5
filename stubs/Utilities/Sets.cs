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
    }

    /// <summary>A read-only set that tells when its items change.</summary>
    public interface IObservableSet<out T> : IReadOnlyCollection<T>
    {
        bool Contains(object item);
        IImmutableCollection<T> ToImmutable();
        event SetChangedEventHandler SetChanged;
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
