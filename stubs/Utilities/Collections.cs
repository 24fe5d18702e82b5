// Stand-in for the maker's Utilities library (not available): countables and linked lists, the
// read-only collections that the program passes around. Written from how the program calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    public interface INamed
    {
        string Name { get; }
    }

    public interface IIndexable<out T>
    {
        T this[int index] { get; }
        int Count { get; }
    }

    /// <summary>A read-only list with a known count.</summary>
    public interface ICountable<out T> : IReadOnlyList<T>, IIndexable<T>
    {
        new T this[int index] { get; }
        new int Count { get; }
    }

    public class Countable<T> : ICountable<T>
    {
        private readonly IReadOnlyList<T> Items;
        public Countable(IReadOnlyList<T> items) { Items = items; }
        public T this[int index] => Items[index];
        public int Count => Items.Count;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Countable
    {
        public static void Deconstruct<K, V>(this KeyValuePair<K, V> pair, out K key, out V value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        public static IIndexable<T> ToIndexed<T>(this IEnumerable<T> items) => items.ToCountable();

        public static ICountable<T> AsCountable<T>(this IReadOnlyList<T> items) => items as ICountable<T> ?? new Countable<T>(items);
        public static ICountable<T> AsCountable<T>(this T[] items) => new Countable<T>(items);
        public static ICountable<T> AsCountable<T>(this List<T> items) => new Countable<T>(items);
        public static ICountable<T> AsCountable<T>(T item) => Unit(item);
        public static ICountable<T> ToCountable<T>(this IEnumerable<T> items) => new Countable<T>(items.ToArray());
        public static ICountable<T> Empty<T>() => new Countable<T>(new T[0]);
        public static ICountable<T> Unit<T>(this T item) => new Countable<T>(new[] { item });
        public static ICountable<T> Units<T>(params T[] items) => new Countable<T>(items);
        public static ICountable<T> Reverse<T>(this ICountable<T> items) => items.AsEnumerable().Reverse().ToCountable();
        public static ICountable<int> Range(int start, int count) => Enumerable.Range(start, count).ToCountable();
        public static ICountable<R> Cast<R>(this ICountable<object> items) => items.SelectLazy(item => (R)item);
        /// <summary>Maps the items when they are read.</summary>
        public static ICountable<R> SelectLazy<T, R>(this ICountable<T> items, Func<T, R> select) => new Lazy<T, R>(items, select);
        public static ICountable<T> Segment<T>(this ICountable<T> items, int start, int count) => items.Skip(start).Take(count).ToCountable();
        public static ICountable<T> Segment<T>(this ICountable<T> items, int start) => items.Segment(start, items.Count - start);
        public static IEnumerable<T> ExceptAt<T>(this IEnumerable<T> items, int index) => items.Where((item, i) => i != index);
        public static IReadOnlyList<T> AsReadOnlyList<T>(this IEnumerable<T> items) => items as IReadOnlyList<T> ?? items.ToList();
        public static ICountable<T> LazyConcat<T>(params Func<ICountable<T>>[] parts) => parts.SelectMany(p => p()).ToCountable();
        public static ICountable<T> LazyConcat<T>(this ICountable<T> first, ICountable<T> second) => LazyConcat(() => first, () => second);

        private class Lazy<T, R> : ICountable<R>
        {
            private readonly ICountable<T> Items;
            private readonly Func<T, R> Select;
            public Lazy(ICountable<T> items, Func<T, R> select) { Items = items; Select = select; }
            public R this[int index] => Select(Items[index]);
            public int Count => Items.Count;
            public IEnumerator<R> GetEnumerator() => Items.Select(Select).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>An immutable cons list.</summary>
    public interface ILinkedList<out T> : IEnumerable<T>
    {
        R Read<R>(Func<T, ILinkedList<T>, R> onCons, R onEmpty);
        bool IsEmpty { get; }
        /// <summary>Throws on an empty list.</summary>
        T Head { get; }
        ILinkedList<T> Tail { get; }
    }

    public static class LinkedList
    {
        private sealed class Node<T> : ILinkedList<T>
        {
            public static readonly Node<T> Nil = new Node<T>(default, null);
            public readonly T Head;
            public readonly Node<T> Tail;
            public Node(T head, Node<T> tail) { Head = head; Tail = tail; }
            public R Read<R>(Func<T, ILinkedList<T>, R> onCons, R onEmpty) => Tail == null ? onEmpty : onCons(Head, Tail);
            public bool IsEmpty => Tail == null;
            T ILinkedList<T>.Head => IsEmpty ? throw new InvalidOperationException("The list is empty.") : Head;
            ILinkedList<T> ILinkedList<T>.Tail => IsEmpty ? throw new InvalidOperationException("The list is empty.") : Tail;
            public IEnumerator<T> GetEnumerator()
            {
                for (var node = this; node.Tail != null; node = node.Tail) yield return node.Head;
            }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public static ILinkedList<T> Empty<T>() => Node<T>.Nil;
        public static ILinkedList<T> Cons<T>(T head, ILinkedList<T> tail) => new Node<T>(head, (Node<T>)tail);
        public static ILinkedList<T> Unit<T>(T item) => Cons(item, Empty<T>());
        public static ILinkedList<T> FromEnumerable<T>(IEnumerable<T> items) => items.AsLinkedList();
        public static ILinkedList<int> Range(int start, int count) => Enumerable.Range(start, count).AsLinkedList();
        public static R Read<T, R>(this ILinkedList<T> list, Func<T, ILinkedList<T>, R> onCons, Func<R> onEmpty) => list.IsEmpty ? onEmpty() : onCons(list.Head, list.Tail);
        /// <summary>The items from the given position on.</summary>
        public static ILinkedList<T> AsLinkedList<T>(ICountable<T> items, int start) => items.Skip(start).AsLinkedList();

        public static ILinkedList<T> AsLinkedList<T>(this IEnumerable<T> items)
        {
            var result = Empty<T>();
            foreach (var item in items.Reverse()) result = Cons(item, result);
            return result;
        }
    }
}

namespace Utilities
{
    public static class LinkedLists
    {
        public static ILinkedList<R> Select<T, R>(this ILinkedList<T> list, Func<T, R> select) => Enumerable.Select(list, select).AsLinkedList();

        public static ILinkedList<T> AsLinkedList<T>(this ICountable<T> items, int start) => LinkedList.AsLinkedList(items, start);
    }
}
