using System;
using System.Collections;
using System.Collections.Generic;

namespace TradeApp.Core.Data;

/// <summary>Fixed-capacity circular buffer. When full, Add overwrites the oldest item.</summary>
internal sealed class RingBuffer<T> : IEnumerable<T>
{
    private readonly T[] m_items;
    private int m_head; // index of the oldest element

    public RingBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        m_items = new T[capacity];
        m_head = 0;
        Count = 0;
    }

    public int Count { get; private set; }
    public int Capacity => m_items.Length;

    /// <summary>Indexer: 0 = oldest in buffer (same as LINQ .Skip().First()).</summary>
    public T this[int index]
    {
        get
        {
            // The unsigned cast rejects negative indices and indices at or above Count in one
            // compare.
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            // A logical index maps to a slot by offset from the head. Example: capacity 4, head 3,
            // index 2 gives slot (3+2)%4 = 1.
            int i = (m_head + index) % m_items.Length;
            return m_items[i];
        }
    }

    /// <summary>First element (oldest).</summary>
    public T First()
    {
        if (Count == 0) throw new InvalidOperationException("RingBuffer is empty.");
        return m_items[m_head];
    }

    /// <summary>Last element or default(T) if Count == 0.</summary>
    public T? LastOrDefault()
    {
        if (Count == 0) return default;
        // Goes through the indexer so wraparound is handled.
        return this[Count - 1];
    }

    /// <summary>Try to get last element.</summary>
    public bool TryGetLast(out T value)
    {
        if (Count == 0)
        {
            value = default!;
            return false;
        }
        value = this[Count - 1];
        return true;
    }

    /// <summary>Add an item; overwrite oldest if buffer is full.</summary>
    public void Add(T item)
    {
        if (Count < m_items.Length)
        {
            // not full: append at tail
            int tailIndex = (m_head + Count) % m_items.Length;
            m_items[tailIndex] = item;
            Count++;
        }
        else
        {
            // full: overwrite oldest and advance head
            m_items[m_head] = item;
            // The oldest slot now holds the newest item, so the next slot becomes oldest. Example:
            // capacity 3 holding a,b,c with head 0; adding d stores d,b,c with head 1, read as
            // b,c,d.
            m_head = (m_head + 1) % m_items.Length;
            // Count stays the same (== Capacity)
        }
    }

    /// <summary>Remove the first (oldest) element (analogue of m_prices.RemoveAt(0)).</summary>
    public void RemoveFirst()
    {
        if (Count == 0) throw new InvalidOperationException("RingBuffer is empty.");
        m_items[m_head] = default!; // reset removed item (for GC)
        m_head = (m_head + 1) % m_items.Length;
        Count--;
    }

    /// <summary>Clear the buffer (like List.Clear()).</summary>
    public void Clear()
    {
        // Clears every slot, not only live ones, so no references are kept.
        Array.Clear(m_items);
        m_head = 0;
        Count = 0;
    }

    /// <summary>Find last logical index that satisfies predicate, or -1 if not found (like FindLastIndex on List).</summary>
    public int FindLastIndex(Func<T, bool> predicate)
    {
        for (int i = Count - 1; i >= 0; i--)
        {
            if (predicate(this[i])) return i;
        }
        return -1;
    }


    // --- struct enumerator
    public struct Enumerator : IEnumerator<T>
    {
        private readonly RingBuffer<T> m_owner;
        private int m_i;

        /// <summary>
        /// Starts before the first element; MoveNext must be called before Current.
        /// </summary>
        internal Enumerator(RingBuffer<T> owner)
        {
            m_owner = owner;
            m_i = -1;
        }

        public readonly T Current => m_owner[m_i];
        readonly object IEnumerator.Current => Current;

        /// <summary>
        /// Count is read on every step, so adding or removing during enumeration changes what is
        /// visited; there is no version check.
        /// </summary>
        public bool MoveNext() => ++m_i < m_owner.Count;
        public void Reset() => m_i = -1;

        public readonly void Dispose() { }
    }

    // ниже — геттер должен вернуть конкретный Enumerator,
    // 'this.GetEnumerator()' вызывает NON-generic (object) и из-за этого была бесконечная рекурсия.
    public Enumerator GetEnumerator() => new Enumerator(this);
    /// <summary>
    /// Both interface methods return the struct from the public GetEnumerator, which foreach uses
    /// without boxing.
    /// </summary>
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
