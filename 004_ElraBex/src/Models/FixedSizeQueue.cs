using System;
using System.Collections.Generic;

namespace ElraBex.Models
{
    /// <summary>
    /// A queue with a fixed capacity. When adding an item to a full queue, the oldest item is removed.
    /// </summary>
    /// <typeparam name="T">The type of elements in the queue.</typeparam>
    public class FixedSizeQueue<T>
    {
        private readonly Queue<T> _queue;
        private readonly int _capacity;

        /// <summary>
        /// Initializes a new instance of the <see cref="FixedSizeQueue{T}"/> class with the specified capacity.
        /// </summary>
        public FixedSizeQueue(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be greater than zero.");
            }
            
            // Preallocates storage for exactly the capacity, since the count never exceeds it.
            _queue = new Queue<T>(capacity);
            _capacity = capacity;
        }

        /// <summary>
        /// Enqueues an item. If the queue is full, the oldest item is removed before enqueuing the new item.
        /// </summary>
        public void Enqueue(T item)
        {
            // If the queue is full, remove the oldest item
            if (_queue.Count == _capacity)
            {
                _queue.Dequeue();
            }
            _queue.Enqueue(item);
        }

        /// <summary>
        /// Enqueues multiple items. The oldest items are removed if the queue exceeds its capacity.
        /// </summary>
        public void EnqueueRange(T[] items)
        {
            if (items.Length == 0)
            {
                return;
            }
        
            // Only remove items if adding the new items will exceed capacity
            var itemsToRemove = Math.Min(_queue.Count, Math.Max(0, _queue.Count + items.Length - _capacity));
            for (var i = 0; i < itemsToRemove; i++)
            {
                _queue.Dequeue();
            }

            foreach (var item in items)
            {
                // This handles a batch larger than capacity. With capacity 5 and 8 items, the
                // queue is emptied first and the loop then drops the oldest new items, keeping
                // only the last 5.
                if (_queue.Count == _capacity)
                {
                    _queue.Dequeue();
                }
                _queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            return _queue.Dequeue();
        }

        public int Count => _queue.Count;

        /// <summary>
        /// This exposes the live queue, oldest first. Enqueueing or dequeueing during enumeration
        /// throws.
        /// </summary>
        public IEnumerable<T> Items => _queue;
    }
}
