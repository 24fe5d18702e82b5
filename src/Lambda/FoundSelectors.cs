/*
 * Tracks, across threads, whether each named selector has ever matched at least one element, and
 * reports the names that never did. RecordSelection and GetEmptySelectors share one dictionary
 * guarded by a single lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace CefSharpScraper.Lambda
{
    public class FoundSelectors
    {
        public void RecordSelection(string selectorName, int elementCount)
        {
            lock (Locker)
            {
                bool foundElements;
                // A first sighting registers the name as false, so a selector only ever recorded
                // with zero elements still appears in GetEmptySelectors.
                if (!Data.TryGetValue(selectorName, out foundElements))
                {
                    Data[selectorName] = foundElements = false;
                }
                // Once set to true the flag never goes back; for example counts 0, 3, 0 leave it
                // true.
                if (!foundElements && elementCount > 0)
                {
                    Data[selectorName] = true;
                }
            }
        }

        public IReadOnlyList<string> GetEmptySelectors()
        {
            lock (Locker)
            {
                // ToList builds the result while the lock is still held, so the returned list is
                // not affected by later calls to RecordSelection.
                return Data.Where(kvp => !kvp.Value).Select(kvp => kvp.Key).ToList();
            }
        }

        private readonly object Locker = new object();                                          // Lock for thread synchronization
        private readonly Dictionary<string, bool> Data = new Dictionary<string, bool>();        // Mapping from dynamic selector name to whether the selector found any elements
    }
}
