/*
 * Batches ids of foreign objects to be released and hands them to the notifyRelease callback,
 * either from a timer or on Dispose. While any action run through WhileHoldingForeignObjects is in
 * progress, releasing is postponed. Ids queued during that time are kept until a later tick finds
 * no holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CefSharpScraper.Library
{
    public class ReleasedForeignObjects : IDisposable
    {
        readonly object Locker = new object();

        /// <summary>
        /// Number of actions currently running inside WhileHoldingForeignObjects; a release happens
        /// only when it is zero.
        /// </summary>
        uint HoldForeignObjects = 0;
        readonly List<long> Objects = new List<long>();
        readonly Timer Timer;
        readonly Action<long[]> NotifyRelease;

        public ReleasedForeignObjects(Action<long[]> notifyRelease)
        {
            NotifyRelease = notifyRelease;

            // First tick after 4.5 seconds, then one every 3 seconds, on a thread-pool thread.
            Timer = new System.Threading.Timer((state) => ReleaseForeignObjects(), null, 4500, 3000);
        }

        public async Task WhileHoldingForeignObjects(Func<Task> action)
        {
            try
            {
                lock (Locker) HoldForeignObjects++;
                await action();
            }
            finally
            {
                lock (Locker) HoldForeignObjects--;
            }
        }

        public void Add(long id)
        {
            lock (Locker)
            {
                Objects.Add(id);
            }
        }

        public void ReleaseForeignObjects()
        {
            long[] releasedObjects;

            lock (Locker)
            {
                if (HoldForeignObjects == 0)
                {
                    releasedObjects = Objects.ToArray();
                    Objects.Clear();
                }
                else
                {
                    releasedObjects = new long[0];
                }
            }

            // The callback runs outside the lock, so threads calling Add are not blocked while it
            // runs; it is skipped when nothing was taken.
            if(releasedObjects.Length > 0) NotifyRelease(releasedObjects);
        }

        public void Dispose()
        {
            // Flushes pending ids before stopping the timer, unless an action still holds them, in
            // which case they stay queued.
            ReleaseForeignObjects();
            Timer.Dispose();
        }
    }
}
