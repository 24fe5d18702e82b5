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
