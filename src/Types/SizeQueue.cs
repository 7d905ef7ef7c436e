/*
 * A bounded blocking queue shared by producer and consumer threads, with all access guarded by a
 * lock on the inner Queue. Enqueue waits while the queue is full and Dequeue waits while it is
 * empty. Each side pulses the waiters on the change that could unblock the other side. Close
 * empties the queue and marks it closing, so TryDequeue returns false instead of waiting.
 */
using System.Collections.Generic;
using System.Threading;

namespace AudioOutputPlugin.Types
{
    internal class SizeQueue<T>
    {
        #region Private fields
        private readonly Queue<T> _queue;
        private readonly int _maxSize;
        private bool _closing;
        #endregion

        #region Public functions
        public SizeQueue(int maxSize)
        {
            _queue = new Queue<T>();
            _maxSize = maxSize;
        }

        public void Enqueue(T item)
        {
            lock (_queue)
            {
                while (_queue.Count >= _maxSize)
                {
                    // Wait releases the lock while blocked and takes it back before the loop
                    // re-checks the count, so a wake-up with the queue still full just waits
                    // again.
                    Monitor.Wait(_queue);
                }
                _queue.Enqueue(item);
                if (_queue.Count == 1)
                {
                    // wake up any blocked dequeue
                    Monitor.PulseAll(_queue);
                }
            }
        }

        public T Dequeue()
        {
            lock (_queue)
            {
                while (_queue.Count == 0)
                {
                    Monitor.Wait(_queue);
                }
                T item = _queue.Dequeue();
                // Only the step from full to one below full can release blocked producers; e.g.
                // with maxSize 4, a dequeue from 4 items leaves 3 and pulses.
                if (_queue.Count == _maxSize - 1)
                {
                    // wake up any blocked enqueue
                    Monitor.PulseAll(_queue);
                }
                return item;
            }
        }

        public void Close()
        {
            lock (_queue)
            {
                _closing = true;
                // Clearing drops the queued items, and PulseAll wakes every waiter, so TryDequeue
                // callers see the closing flag and return false.
                _queue.Clear();
                Monitor.PulseAll(_queue);
            }
        }

        public bool TryDequeue(out T value)
        {
            lock (_queue)
            {
                while (_queue.Count == 0)
                {
                    if (_closing)
                    {
                        value = default(T);
                        return false;
                    }
                    Monitor.Wait(_queue);
                }
                value = _queue.Dequeue();
                if (_queue.Count == _maxSize - 1)
                {
                    // wake up any blocked enqueue
                    Monitor.PulseAll(_queue);
                }
                return true;
            }
        }
        #endregion
    }
}
