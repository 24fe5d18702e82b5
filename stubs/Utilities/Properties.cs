// Stand-in for the maker's Utilities library (not available): observable property sources, the
// values that the program's forms bind to and subscribe on.
using System;
using System.Collections.Generic;

namespace Utilities
{
    public interface IPropertySource<out T>
    {
        T Value { get; }
        /// <summary>Calls the handler with every new value until the result is disposed.</summary>
        IDisposable Subscribe(Action<T> handler);
    }

    /// <summary>A source that computes its value on read and tells subscribers when asked to.</summary>
    public class NotifyingPropertySource<T> : IPropertySource<T>
    {
        private readonly Func<T> Getter;
        private event Action<T> Changed;
        public NotifyingPropertySource(Func<T> getter) { Getter = getter; }
        public T Value => Getter();
        public void Notify() => Changed?.Invoke(Value);
        public IDisposable Subscribe(Action<T> handler)
        {
            Changed += handler;
            return new ActionDisposable(() => Changed -= handler);
        }
    }

    public static class PropertySource
    {
        public static NotifyingPropertySource<T> Create<T>(Func<T> getter) => new NotifyingPropertySource<T>(getter);
        public static IPropertySource<T> Return<T>(T value) => new NotifyingPropertySource<T>(() => value);

        private static NotifyingPropertySource<R> Derive<R>(Func<R> getter, params Func<Action, IDisposable>[] sources)
        {
            var derived = Create(getter);
            foreach (var subscribe in sources) subscribe(derived.Notify);
            return derived;
        }

        /// <summary>The selected value, read again whenever the source changes.</summary>
        public static IPropertySource<R> Select<T, R>(this IPropertySource<T> source, Func<T, R> select) =>
            Derive(() => select(source.Value), n => source.Subscribe(_ => n()));

        /// <summary>One value made from five sources, read again whenever any of them changes.</summary>
        public static IPropertySource<R> Merge<T1, T2, T3, T4, T5, R>(this IPropertySource<T1> s1, IPropertySource<T2> s2, IPropertySource<T3> s3,
            IPropertySource<T4> s4, IPropertySource<T5> s5, Func<T1, T2, T3, T4, T5, R> merge) =>
            Derive(() => merge(s1.Value, s2.Value, s3.Value, s4.Value, s5.Value),
                n => s1.Subscribe(_ => n()), n => s2.Subscribe(_ => n()), n => s3.Subscribe(_ => n()), n => s4.Subscribe(_ => n()), n => s5.Subscribe(_ => n()));

        /// <summary>Gives the target the source's value now and on every change, until disposed.</summary>
        public static IDisposable BindTo<T>(this IPropertySource<T> source, IProperty<T> target)
        {
            target.Value = source.Value;
            return source.Subscribe(value => target.Value = value);
        }

        /// <summary>Calls the handler with the old and the new value on every change, and at once when invoke is set.</summary>
        public static IDisposable InvokeAndSubscribe<T>(this IPropertySource<T> source, bool invoke, Action<T, T> handler)
        {
            var last = source.Value;
            if (invoke) handler(last, last);
            return source.Subscribe(value =>
            {
                var old = last;
                last = value;
                handler(old, value);
            });
        }
    }

    public sealed class ActionDisposable : IDisposable
    {
        private Action OnDispose;
        public ActionDisposable(Action onDispose) { OnDispose = onDispose; }
        public void Dispose()
        {
            OnDispose?.Invoke();
            OnDispose = null;
        }
    }
}
