/*
 * An editable, observable set whose items convert to and from a serialized form S.
 */
using Utilities;
namespace CefSharpScraper.Forms.Persistence
{
    public interface IPersistentSet<T, S> : IEditableSet<T>, IObservableSet<T>
    {
        S Serialize(T item);
        T DeserializeNew(S data);
        T DeserializeOld(S data);
    }
}
