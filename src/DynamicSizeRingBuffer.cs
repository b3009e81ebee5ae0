/*
 * Keeps items in a first-in-first-out ring over a List, with a read index at the oldest item and a
 * write index at the next free slot. Equal indices mean empty, because Push doubles the list as
 * soon as a write makes them meet, so the buffer never stays full. Pop, PopMultiple and Clear
 * dispose each IDisposable item they remove and reset its slot, so the buffer owns what is pushed
 * into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Keppi
{
    public class DynamicSizeRingBuffer<T> : IEnumerable<T>, IDisposable
    {
        private List<T> m_items;
        private int m_readIndex;
        private int m_writeIndex;

        public DynamicSizeRingBuffer(int initialCapacity)
        {
            m_items = new List<T>(initialCapacity);
            for (int i = 0; i < initialCapacity; i++)
            {
                m_items.Add(default(T));
            }
        }

        /// <summary>
        /// When the data wraps past the list end, the free gap is subtracted from the capacity:
        /// capacity 8, read 5, write 1 gives 8 - 4 = 4 items.
        /// </summary>
        public int Count
        {
            get
            {
                if (m_writeIndex >= m_readIndex)
                {
                    return m_writeIndex - m_readIndex;
                }
                else
                {
                    return m_items.Count - (m_readIndex - m_writeIndex);
                }
            }
        }

        public void Push(T item)
        {
            m_items[m_writeIndex] = item;
            m_writeIndex = (m_writeIndex + 1) % m_items.Count;
            if (m_writeIndex == m_readIndex) // If the buffer is full after this element has been inserted
            {
                GrowBuffer();
            }
        }

        /// <summary>
        /// Returns the oldest item without removing it; a later Pop disposes a disposable item
        /// returned here, so callers must finish with it first.
        /// </summary>
        public T Read()
        {
            if (m_readIndex != m_writeIndex) // The buffer isn't empty
            {
                return m_items[m_readIndex];
            }
            throw new InvalidOperationException("Attempt to read from an empty ring buffer");
        }

        public void Pop()
        {
            if (m_readIndex != m_writeIndex) // The buffer isn't empty
            {
                if (m_items[m_readIndex] is IDisposable)
                {
                    ((IDisposable)m_items[m_readIndex]).Dispose();
                }
                m_items[m_readIndex] = default(T);
                m_readIndex = (m_readIndex + 1) % m_items.Count;
                return;
            }
            throw new InvalidOperationException("Attempt to remove an element from an empty ring buffer");
        }

        public void PopMultiple(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("Attempt to remove a negative number of elements from a ring buffer");
            }
            // With unwrapped data, at most write minus read items exist; with wrapped data, the
            // part of the run past the list end must not go beyond the write index. Capacity 8,
            // read 6, write 2 holds 4 items: count 4 gives 10 - 8 = 2, allowed; count 5 gives 3,
            // rejected.
            if (m_readIndex <= m_writeIndex && m_readIndex + count > m_writeIndex)
            {
                throw new ArgumentException("Attempt to remove more elements from a ring buffer than it contains");
            }
            if (m_readIndex > m_writeIndex && m_readIndex + count >= m_items.Count && (m_readIndex + count - m_items.Count > m_writeIndex))
            {
                throw new ArgumentException("Attempt to remove more elements from a ring buffer than it contains");
            }

            for (int i = 0; i < count; i++)
            {
                if (m_items[m_readIndex] is IDisposable)
                {
                    ((IDisposable)m_items[m_readIndex]).Dispose();
                }
                m_items[m_readIndex] = default(T);
                m_readIndex = (m_readIndex + 1) % m_items.Count;
            }
        }

        public void TrimExcess()
        {
            m_items.TrimExcess();
        }

        public void Clear()
        {
            while (m_readIndex != m_writeIndex)
            {
                if (m_items[m_readIndex] is IDisposable)
                {
                    ((IDisposable)m_items[m_readIndex]).Dispose();
                }
                m_items[m_readIndex] = default(T);
                m_readIndex = (m_readIndex + 1) % m_items.Count;
            }
            // Make the ring buffer empty, instead of full as was the case before the operation
            m_readIndex = m_writeIndex;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = m_readIndex; i != m_writeIndex; i = (i + 1) % m_items.Count)
            {
                yield return m_items[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Runs when the write index has caught up with the read index. The list is doubled by
        /// appending defaults, then the run from the read index to the old end moves into the new
        /// upper half and the read index follows it, while the wrapped part at the start stays put.
        /// Capacity 4, read 1: slots 1 to 3 move to 5 to 7, read becomes 5, and write stays 1.
        /// </summary>
        private void GrowBuffer()
        {
            int oldCapacity = m_items.Count;
            m_items.Capacity *= 2;
            for (int i = 0; i < oldCapacity; i++)
            {
                m_items.Add(default(T));
            }

            Util.CopyWithin(m_items, m_readIndex, m_readIndex + oldCapacity, (oldCapacity - m_readIndex));
            for (int i = m_readIndex; i < oldCapacity; i++)
            {
                m_items[i] = default(T);
            }
            m_readIndex += oldCapacity;
        }

        public void Dispose()
        {
            this.Clear();
        }
    }
}
