// Stand-in for the maker's Utilities library (not available): a value or an error.
using System;

namespace Utilities
{
    public interface IUnion<out T, out E> : IUnionE<E>
    {
        bool HasValue { get; }
        T Value { get; }
    }

    public static class Union
    {
        private class Of<T, E> : IUnion<T, E>
        {
            public bool HasValue { get; }
            private readonly T _Value;
            private readonly E _Error;
            public Of(bool hasValue, T value, E error) { HasValue = hasValue; _Value = value; _Error = error; }
            public T Value => HasValue ? _Value : throw new InvalidOperationException("The union holds an error.");
            public E Error => HasValue ? throw new InvalidOperationException("The union holds a value.") : _Error;
        }

        public static IUnion<T, E> Unit<T, E>(T value) => new Of<T, E>(true, value, default);
        public static IUnion<T, E> Error<T, E>(E error) => new Of<T, E>(false, default, error);
    }
}
