// Stand-in for the maker's Utilities library (not available): a value or an exception.
using System;

namespace Utilities
{
    public interface IUnionE<out E>
    {
        E Error { get; }
    }

    public interface IErrorMonad<out T> : IUnion<T, Exception> { }

    public static class ErrorMonad
    {
        private class Of<T> : IErrorMonad<T>
        {
            private readonly T _Value;
            private readonly Exception _Error;
            public bool HasValue { get; }
            public Of(bool hasValue, T value, Exception error) { HasValue = hasValue; _Value = value; _Error = error; }
            public T Value => HasValue ? _Value : throw new InvalidOperationException("The result is an error.", _Error);
            public Exception Error => HasValue ? throw new InvalidOperationException("The result is not an error.") : _Error;
        }

        public static IErrorMonad<T> Unit<T>(T value) => new Of<T>(true, value, null);
        public static IErrorMonad<T> Error<T>(Exception error) => new Of<T>(false, default, error);
        public static bool HasError<T>(IErrorMonad<T> monad) => !monad.HasValue;

        public static IErrorMonad<R> Select<T, R>(this IErrorMonad<T> monad, Func<T, R> select) => monad.HasValue ? Unit(select(monad.Value)) : Error<R>(monad.Error);
        public static T Else<T>(this IErrorMonad<T> monad, Func<Exception, T> onError) => monad.HasValue ? monad.Value : onError(monad.Error);
        public static R Leave<T, R>(this IErrorMonad<T> monad, Func<T, R> onValue, Func<Exception, R> onError) => monad.HasValue ? onValue(monad.Value) : onError(monad.Error);
    }
}
