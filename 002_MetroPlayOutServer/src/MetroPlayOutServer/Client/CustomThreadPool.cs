/*
 * Runs queued callbacks on a fixed set of background threads that the constructor starts.
 * QueueUserWorkItem enqueues a callback under a lock and releases the semaphore once, and each
 * worker in Run waits on that semaphore, dequeues one item and runs it inside the caller's
 * captured ExecutionContext. QueueWorkItemIfObjectNoExist adds a callback only when no queued item
 * already carries an equal state object. Dispose interrupts the workers, which ends their loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MetroPlayOutServer.Client
{
    public sealed class CustomThreadPool : IDisposable
    {
        /// <summary>
        /// Counts queued items: each Enqueue is matched by exactly one Release, so a worker that
        /// passes WaitOne always finds an item to dequeue.
        /// </summary>
        Semaphore _workWaiting;
        Queue<WaitQueueItem> _queue;
        List<Thread> _threads;

        public CustomThreadPool(int numThreads)
        {
            if (numThreads <= 0)
                throw new ArgumentOutOfRangeException("numThreads");

            _threads = new List<Thread>(numThreads);
            _queue = new Queue<WaitQueueItem>();
            _workWaiting = new Semaphore(0, Int32.MaxValue);

            for (int i = 0; i < numThreads; i++)
            {
                var thread = new Thread(Run);
                thread.IsBackground = true;

                _threads.Add(thread);
                thread.Start();
            }
        }

        /// <summary>
        /// Interrupting wakes workers blocked in WaitOne with ThreadInterruptedException, which Run
        /// catches to exit; nulling _threads makes later QueueUserWorkItem calls throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_threads != null)
            {
                _threads.ForEach(t => t.Interrupt());
                _threads = null;
            }
        }

        public bool WorkItemExists(object obj)
        {
            lock (_queue)
            {
                return _queue.Where(s => obj.Equals(s.State)).FirstOrDefault() != null;
            }
        }

        public void QueueWorkItemIfObjectNoExist(WaitCallback callback, object state)
        {
            // Holding the queue lock across the check and the enqueue makes them one atomic step;
            // the nested locks in WorkItemExists and QueueUserWorkItem re-enter the same Monitor
            // on this thread.
            lock (_queue)
            {
                if (!WorkItemExists(state))
                    QueueUserWorkItem(callback, state);
            }
        }

        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            if (_threads == null)
                throw new ObjectDisposedException(GetType().Name);

            var item = new WaitQueueItem();
            item.Callback = callback ?? throw new ArgumentNullException("callback");
            item.State = state;
            // The callback later runs under this context, not the worker thread's own.
            item.Context = ExecutionContext.Capture();

            lock (_queue)
            {
                _queue.Enqueue(item);
            }

            _workWaiting.Release();
        }

        void Run()
        {
            try
            {
                while (true)
                {
                    _workWaiting.WaitOne();

                    WaitQueueItem item;
                    lock (_queue)
                    {
                        item = _queue.Dequeue();
                    }
                    ExecutionContext.Run(item.Context, s => item.Callback(s), item.State);
                }
            }
            catch (ThreadInterruptedException) { }
        }

        class WaitQueueItem

        {
            public WaitCallback Callback;

            public object State;

            public ExecutionContext Context;
        }
    }
}
