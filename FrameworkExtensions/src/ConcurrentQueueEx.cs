/*
 * Runs one background consumer that hands queued items to OnNext in FIFO order. Enqueue adds an
 * item under queueLock and releases the semaphore once per item. The consumer thread, started by
 * the constructor, waits on the semaphore with SemaphoreTimeout, dequeues at most one item per
 * wake-up, and counts successes and failures. Dispose sets a volatile flag and releases the
 * semaphore so the waiting thread wakes and exits.
 */
namespace FrameworkExtensions
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class ConcurrentQueueEx<T> : IDisposable where T : class
    {
        public ConcurrentQueueEx()
        {
            Threads.Start(string.Format("ProcessQueue<{0}>", typeof(T).Name), ProcessQueue);
        }

        /// <summary>
        /// OnNext is assigned after the consumer thread has already started. Items that arrive
        /// before then stay queued, because the loop does not dequeue while OnNext is null.
        /// </summary>
        public ConcurrentQueueEx(Action<T> onNext, Action<T, Exception> onError = null)
            :
            this()
        {
            OnNext = onNext;
            OnError = onError;
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                // The release wakes the consumer so it sees isDisposed without waiting out the
                // timeout. Items still in the queue are left unprocessed.
                semaphore.Release();
            }
        }

        public void Clear()
        {
            lock (queueLock) queue.Clear();
        }

        public Action<T> OnNext { private get; set; }
        public Action<T, Exception> OnError { private get; set; }

        public TimeSpan SemaphoreTimeout
        {
            get { return semaphoreTimeout; }
            set { semaphoreTimeout = value; }
        }

        public int Count
        {
            get { lock (queueLock) return queue.Count; }
        }

        public T[] ToArray()
        {
            lock (queueLock) return queue.ToArray();
        }

        public bool IsEmpty
        {
            get { lock (queueLock) return queue.Count == 0; }
        }

        public int TotalProcessed { get { return totalProcessed; } }
        public int TotalErrors { get { return totalErrors; } }

        public void Enqueue(T elem)
        {
            lock (queueLock) queue.Enqueue(elem);
            semaphore.Release();
        }

        private void ProcessQueue()
        {
            while (true)
            {
                // The result of Wait is ignored, so a timeout also leads to a dequeue attempt. An
                // item whose release was used up while OnNext was null is therefore still picked
                // up on a later wake-up.
                semaphore.Wait(semaphoreTimeout);

                if (isDisposed)
                {
                    break;
                }

                if (OnNext != null)
                {
                    var elem = default(T);

                    lock (queueLock)
                    {
                        if (queue.Count > 0)
                            elem = queue.Dequeue();
                    }

                    // A null element looks the same as an empty queue here, so null items are
                    // dropped without calling OnNext.
                    if (elem != null)
                    {
                        try
                        {
                            OnNext(elem);
                            totalProcessed++;
                        }
                        catch (Exception e)
                        {
                            // Only this thread writes the counters. A failure inside OnError is
                            // reported and does not end the loop.
                            totalErrors++;

                            if (OnError != null)
                            {
                                try
                                {
                                    OnError(elem, e);
                                }
                                catch (Exception f)
                                {
                                    Diagnostics.Fail(f);
                                }
                            }
                            else
                            {
                                Diagnostics.Fail(e);
                            }
                        }
                    }
                }
            }
        }

        private volatile bool isDisposed = false;
        private int totalProcessed = 0;
        private int totalErrors = 0;

        private Queue<T> queue = new Queue<T>();
        private object queueLock = new object();

        private SemaphoreSlim semaphore =
            new SemaphoreSlim(0, int.MaxValue);

        private TimeSpan semaphoreTimeout =
            TimeSpan.FromSeconds(1);
    }
}
