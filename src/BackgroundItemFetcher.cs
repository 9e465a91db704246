/*
 * Batches single-item lookups into bulk fetches on one background thread per fetcher. Get queues
 * an id with a task completion source, starts the thread if none is running, and arranges a 50 ms
 * delayed wake-up so that requests made close together are fetched together. The thread drains the
 * whole queue into a local snapshot and resolves it in buckets through the subclass's Fetch,
 * matching results back to callers with GetId. Bucket size shrinks tenfold after a failed or
 * incomplete fetch and grows again after enough successes. Losing the connection, a lost session,
 * or Abort cancels the pending tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MelnoTec.Common;
using MelnoTec.Common.FileSystem;

namespace TorroNix
{
    internal abstract class BackgroundItemFetcher<E>
    {
        protected abstract E[] Fetch(string[] ids);
        protected abstract string GetId(E item);

        /// <summary>
        /// Null whenever no worker runs; read and written only under the queue lock, so Get starts
        /// a new worker after the old one has exited.
        /// </summary>
        private Thread backgroundThread = null;
        private List<ID<string, E>> queue = new List<ID<string, E>>();
        private ManualResetEvent hasWork = new ManualResetEvent(false);
        /// <summary>
        /// Nonzero while a delayed wake-up is pending, so at most one is scheduled at a time.
        /// </summary>
        private int delayThread = 0;
        private readonly SystemConnection connection;

        public BackgroundItemFetcher(SystemConnection conn)
        {
            connection = conn;
        }

        public SystemConnection Connection
        {
            get { return connection; }
        }

        public Task<E> Get(string id)
        {
            var src = new TaskCompletionSource<E>();

            lock (queue)
            {
                queue.Add(new ID<string, E>(id, src));
                if (backgroundThread == null)
                {
                    backgroundThread = new Thread(RunBackgroundThread);
                    backgroundThread.Name = typeof(E).Name + "-Fetcher-" + (Connection.Name ?? "Unknown");
                    backgroundThread.IsBackground = true;
                    backgroundThread.Start();
                }
            }

            // The sleep gives other callers time to queue more ids before the worker wakes, and
            // the counter is cleared before Set so a later Get can schedule a new wake-up.
            WaitCallback cb = delegate(object o)
            {
                Thread.Sleep(50);
                Interlocked.Decrement(ref delayThread);
                hasWork.Set();
            };

            // another work thread is currently sleeping anyway ...
            if (Interlocked.CompareExchange(ref delayThread, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(cb);
            }

            return src.Task;
        }

        private void RunBackgroundThread()
        {
            while (true)
            {
                if (!Connection.Connected)
                {
                    List<ID<string, E>> q;
                    lock (queue)
                    {
                        q = queue.ToList();
                        queue.Clear();
                        backgroundThread = null;
                    }
                    q.ForEach(bi => bi.GetTaskCompletionSource().TrySetCanceled());
                    break;
                }

                // The lock is released on both branches: here before waiting, and inside DoWork
                // right after the queue is copied.
                Monitor.Enter(queue);
                if (queue.Count <= 0)
                {
                    // Reset happens while the lock is held and the queue is known to be empty, so
                    // a Set from a later Get is not lost.
                    hasWork.Reset();
                    Monitor.Exit(queue);
                    hasWork.WaitOne();
                }
                else
                {
                    DoWork();
                }
            }
        }

        /// <summary>
        /// Must be called with the queue lock held; it takes a snapshot, empties the queue and
        /// releases the lock, so new requests wait for the next pass.
        /// </summary>
        private void DoWork()
        {
            int bucketSize = 1000, okCount = 0;
            var q = queue.ToList();
            queue.Clear();
            Monitor.Exit(queue);
            // On a lost connection the snapshot's tasks are cancelled before returning.
            if (!Connection.Connected)
            {
                q.ForEach(bi => bi.GetTaskCompletionSource().TrySetCanceled());
                return;
            }

            do {
                var ids = new List<string>();
                // Each pass takes the first bucketSize pending ids, because resolved and failed
                // entries are removed from the front of the list.
                for (int i = 0; i < q.Count && i < bucketSize; i++)
                {
                    ids.Add(q[i].GetID());
                }

                E[] iis = null;
                try
                {
                    iis = Fetch(ids.ToArray());
                }
                catch (MelnoTec.DMS.Connection.DMSSessionLostException)
                {
                    q.ForEach(bi => bi.GetTaskCompletionSource().TrySetCanceled());
                    break; // Verbindung verloren
                }
                catch (Exception ee)
                {
                    // Only a one-item bucket is blamed for an error; larger buckets fall through
                    // and are retried with smaller buckets.
                    if (bucketSize == 1) // Fehler bei einem einzelnen Element -> zu dessen Task weitergeben
                    {
                        if (ConfigManager.Instance.General.ExtendedLogging.Value)
                        {
                            Logging.WriteException(ee); // sofern im Logging konfiguriert in die Logausgabe                              
                        }
                        q[0].GetTaskCompletionSource().SetException(ee);
                        q.RemoveAt(0);
                        continue;
                    }

                    Logging.WriteException(ee);
                    iis = null;
                }

                // A result is accepted only when it has one item per requested id; each item
                // completes and removes the first pending entry with a matching id.
                if (iis != null && iis.Length == ids.Count)
                {
                    okCount += iis.Length;
                    foreach (var ii in iis)
                    {
                        for (int i = 0; i < q.Count; i++)
                        {
                            if (q[i].GetID() == GetId(ii))
                            {
                                q[i].GetTaskCompletionSource().SetResult(ii);
                                q.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
                else  // DocumentItems nicht gefunden
                {
                    if (bucketSize == 1) // eins auf einmal -> Fehlschlag
                    {
                        q[0].GetTaskCompletionSource().SetException(new MelnoTec.DMS.Connection.DMSException(MelnoTec.DMS.Connection.Types.RequestResultType.InvalidParameter, connection: Connection.ContentConnection));
                        q.RemoveAt(0);
                        continue;
                    }

                    // Example: 1000 gives 100, then 10, then 1, and Math.Max keeps it at least 1.
                    // Resetting okCount means growth again needs ten buckets' worth of successes.
                    bucketSize = Math.Max(1, bucketSize / 10);
                    okCount = 0;
                }

                // Example: at size 10, once 100 items succeed the size becomes 100. okCount is not
                // reset here, so reaching 1000 needs 1000 successes in total.
                if (okCount >= bucketSize * 10)
                {
                    bucketSize = Math.Min(1000, bucketSize * 10);
                }
            } while (q.Count > 0);
        }

        /// <summary>
        /// Stops the worker and cancels every queued request under the lock; requests already moved
        /// into a worker's snapshot are outside the queue and are not cancelled here.
        /// </summary>
        public void Abort()
        {
            lock (queue)
            {
                if (backgroundThread != null)
                {
                    backgroundThread.Abort();
                    backgroundThread = null;
                }

                var q = queue.ToList();
                queue.Clear();
                q.ForEach(bi => bi.GetTaskCompletionSource().TrySetCanceled()); 
            }
        }

        private sealed class ID<T1, T2>
        {
            private T1 itemID;
            private TaskCompletionSource<T2> src;

            public ID(T1 id, TaskCompletionSource<T2> source)
            {
                SetID(id);
                SetSource(source);
            }

            public T1 GetID()
            {
                return itemID;
            }

            private void SetID(T1 itemString)
            {
                itemID = itemString;
            }

            public TaskCompletionSource<T2> GetTaskCompletionSource()
            {
                return src;
            }

            private void SetSource(TaskCompletionSource<T2> source)
            {
                src = source;
            }
        }
    }
}
