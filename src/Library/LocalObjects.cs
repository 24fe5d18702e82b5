/*
 * Registry that gives lambda values numeric ids so they can be named by number elsewhere and
 * looked up again; one lock guards the map and the counter.
 */
using System;
using System.Collections.Generic;
using TreeLanguage.Core.Runtime;

namespace CefSharpScraper.Library
{
    public class LocalObjects
    {
        readonly object Locker = new object();
        readonly Dictionary<long, ILambdaValue> Objects = new Dictionary<long, ILambdaValue>();
        long LocalObjectId;

        public ILambdaValue this[long id]
        {
            get
            {
                return GetValue(id);
            }
        }

        ILambdaValue GetValue(long id)
        {
            lock (Locker)
            {
                ILambdaValue value;
                // Unknown or already removed ids throw instead of returning null.
                if (!Objects.TryGetValue(id, out value)) throw new Exception(string.Format("Lambda object {0} does not exist.", id));
                return value;
            }
        }

        public long Add(ILambdaValue value)
        {
            lock (Locker)
            {
                // Ids start at 1 and grow with each Add, so the same value added twice gets two
                // ids.
                LocalObjectId++;
                Objects[LocalObjectId] = value;
                return LocalObjectId;
            }
        }

        public void Remove(long[] ids)
        {
            lock (Locker)
            {
                // Ids that are not present are ignored.
                foreach (long id in ids) Objects.Remove(id);
            }
        }
    }
}
