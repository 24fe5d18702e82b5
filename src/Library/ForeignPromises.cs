/*
 * Hands out numbered TaskCompletionSource slots so that a result arriving later, looked up by its
 * id, can complete a task a caller is awaiting. Create registers a new source under the next id
 * and returns a Promise wrapping its task. The indexer finds the source by id so the result can be
 * set on it. Disposing the Promise removes the entry. One lock guards both the dictionary and the
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;

namespace CefSharpScraper.Library
{
    public class ForeignPromises
    {
        readonly object Locker = new object();
        readonly Dictionary<long, TaskCompletionSource<ILambdaValue>> Promises = new Dictionary<long, TaskCompletionSource<ILambdaValue>>();
        long ForeignPromiseId;

        public TaskCompletionSource<ILambdaValue> this[long promiseId]
        {
            get
            {
                return GetPromise(promiseId);
            }
        }

        TaskCompletionSource<ILambdaValue> GetPromise(long promiseId)
        {
            lock (Locker)
            {
                // Throws KeyNotFoundException if the id was never created or its Promise has
                // already been disposed.
                return Promises[promiseId];
            }
        }

        void Destroy(long promiseId)
        {
            lock (Locker)
            {
                Promises.Remove(promiseId);
            }
        }

        public Promise Create()
        {
            lock (Locker)
            {
                // Pre-increment makes the first id 1, so id 0 is never issued.
                long promiseId = ++ForeignPromiseId;

                TaskCompletionSource<ILambdaValue> promise = new TaskCompletionSource<ILambdaValue>();
                Promises.Add(promiseId, promise);

                return new Promise(this, promiseId, promise.Task);
            }
        }

        public class Promise : IDisposable
        {
            readonly ForeignPromises Parent;
            public long Id { get; }
            public Task<ILambdaValue> Task { get; }

            public Promise(ForeignPromises parent, long id, Task<ILambdaValue> task)
            {
                Parent = parent;
                Id = id;
                Task = task;
            }

            /// <summary>
            /// Only the registry entry is dropped and the task is not cancelled, so a later lookup
            /// of this id throws in GetPromise.
            /// </summary>
            public void Dispose()
            {
                Parent.Destroy(Id);
            }
        }
    }
}
