// Stand-in for the maker's Utilities library (not available): optional values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    public interface IMaybe<out T>
    {
        bool HasValue { get; }
        /// <summary>Throws when there is no value.</summary>
        T Value { get; }
    }

    public class Maybe<T> : IMaybe<T>
    {
        private readonly T _Value;
        public bool HasValue { get; }
        public T Value => HasValue ? _Value : throw new InvalidOperationException("The maybe has no value.");
        internal Maybe(bool hasValue, T value) { HasValue = hasValue; _Value = value; }
    }

    public static class Maybe
    {
        public static IMaybe<T> Just<T>(T value) => new Maybe<T>(true, value);
        public static IMaybe<T> Nothing<T>() => new Maybe<T>(false, default);
        public static IMaybe<T> WhenAs<T>(this object value) => value is T t ? Just(t) : Nothing<T>();
        public static IMaybe<T> WhenFirst<T>(this IEnumerable<T> items, Func<T, bool> condition)
        {
            foreach (var item in items) if (condition(item)) return Just(item);
            return Nothing<T>();
        }
        public static IEnumerable<T> AsEnumerable<T>(this IMaybe<T> maybe) => maybe.HasValue ? new[] { maybe.Value } : new T[0];

        public static IMaybe<R> Select<T, R>(this IMaybe<T> maybe, Func<T, R> select) => maybe.HasValue ? Just(select(maybe.Value)) : Nothing<R>();
        public static IMaybe<R> And<T, R>(this IMaybe<T> maybe, Func<T, IMaybe<R>> next) => maybe.HasValue ? next(maybe.Value) : Nothing<R>();
        public static IMaybe<T> If<T>(this IMaybe<T> maybe, Func<T, bool> condition) => maybe.HasValue && condition(maybe.Value) ? maybe : Nothing<T>();
        /// <summary>The first of the items that has a value.</summary>
        public static IMaybe<T> IfFirst<T>(this IEnumerable<IMaybe<T>> items) => items.FirstOrDefault(m => m.HasValue) ?? Nothing<T>();
        public static T Else<T>(this IMaybe<T> maybe, Func<T> otherwise) => maybe.HasValue ? maybe.Value : otherwise();

        /// <summary>The first of the alternatives that gives a value.</summary>
        public static IMaybe<R> Switch<T, R>(this IMaybe<T> maybe, params Func<T, IMaybe<R>>[] alternatives) =>
            maybe.HasValue ? alternatives.Select(a => a(maybe.Value)).FirstOrDefault(m => m.HasValue) ?? Nothing<R>() : Nothing<R>();

        public static IMaybe<V> TryGetValue<K, V>(this IDictionary<K, V> dictionary, K key) => dictionary.TryGetValue(key, out var value) ? Just(value) : Nothing<V>();
    }
}
