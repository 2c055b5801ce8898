using System.Collections.Generic;
using System.Threading;

namespace Brimeto.LocationService.Svc.WinDesk
{
    /// <summary>
    /// One event of the worker queue: its ID and the data posted with it.
    /// </summary>
    public class QueuedEvent<T>
    {
        private readonly T eventId;
        private readonly object data;

        public QueuedEvent(T eventId, object data)
        {
            this.eventId = eventId;
            this.data = data;
        }

        public T GetEventId()
        {
            return eventId;
        }

        public object GetData()
        {
            return data;
        }
    }

    /// <summary>
    /// Thread-safe first-in first-out event queue: any thread posts, the worker thread waits.
    /// </summary>
    public class MessageQueue<T>
    {
        private readonly Queue<QueuedEvent<T>> queue = new Queue<QueuedEvent<T>>();

        public void Enqueue(T id)
        {
            Enqueue(id, null);
        }

        public void Enqueue(T id, object data)
        {
            lock (queue)
            {
                queue.Enqueue(new QueuedEvent<T>(id, data));
                Monitor.Pulse(queue);
            }
        }

        public void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for an event; returns the oldest one, or null when none came.
        /// </summary>
        public QueuedEvent<T> Dequeue(int timeoutMs)
        {
            lock (queue)
            {
                if (queue.Count == 0)
                    Monitor.Wait(queue, timeoutMs);
                return queue.Count > 0 ? queue.Dequeue() : null;
            }
        }
    }
}
