// Stand-in for the maker's Utilities library (not available): named pairs.
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    public interface INamedPair<out T> : INamed
    {
        T Value { get; }
    }

    public class NamedPair<T> : INamedPair<T>
    {
        public string Name { get; }
        public T Value { get; }
        public NamedPair(string name, T value) { Name = name; Value = value; }
        public override string ToString() => Name + "=" + Value;
    }

    public static class NamedPair
    {
        public static INamedPair<T> Create<T>(string name, T value) => new NamedPair<T>(name, value);

        public static IEnumerable<INamedPair<T>> ToNamedPairs<T>(this IEnumerable<KeyValuePair<string, T>> items) => items.Select(kvp => Create(kvp.Key, kvp.Value));

        public static IEnumerable<INamedPair<T>> ZipToPairs<T>(IEnumerable<string> names, IEnumerable<T> values) => names.Zip(values, Create);
        public static IEnumerable<string> Names<T>(IEnumerable<INamedPair<T>> pairs) => pairs.Select(p => p.Name);
        public static IEnumerable<T> Values<T>(IEnumerable<INamedPair<T>> pairs) => pairs.Select(p => p.Value);

        public static IEnumerable<INamedPair<string>> AsStringDictionary(IEnumerable<KeyValuePair<string, string>> items) => items.ToNamedPairs();
    }
}
