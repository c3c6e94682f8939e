/*
 * A thread-safe queue that holds at most Size items, discarding the oldest ones after each
 * Enqueue.
 */
using System;
using System.Collections.Concurrent;

namespace IxneRo.Infrastructure
{
    public class FixedSizedQueue<T>
    {
        public int Size { get; private set; }
        readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();

        public FixedSizedQueue(int size)
        {
            Size = size;
        }

        public bool TryDequeue(out T valeur)
        {
            return queue.TryDequeue(out valeur);
        }

        public bool IsEmpty { get { return queue.IsEmpty; } }

        readonly Object privateLockObject = new Object();

        public void Enqueue(T obj)
        {
            queue.Enqueue(obj);
            // Trimming runs under a lock so that concurrent Enqueue calls don't both remove items.
            // With Size 3, a fourth Enqueue drops the first item; with Size 0, each item is
            // removed right after it is added.
            lock (privateLockObject)
            {
                while (queue.Count > Size)
                {
                    T outObj;
                    queue.TryDequeue(out outObj);
                }
            }
        }
    }
}
