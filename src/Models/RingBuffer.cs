using System;

namespace BRAVINO.Models
{
    /// <summary>One reading of the poll loop; the timestamp is Environment.TickCount64.</summary>
    public readonly record struct DeviceSample(double Voltage, double Current, long TimestampTicks);

    /// <summary>
    /// Fixed-size buffer between the poll thread (Write) and the UI (TryGetLatest, ReadNewSamples).
    /// Every written item gets the next sequence number, from 0; when full, the oldest is
    /// overwritten. ReadNewSamples hands each item out once; TryGetLatest does not move the reader.
    /// </summary>
    public sealed class RingBuffer<T>
    {
        private readonly T[] _items;
        private readonly object _gate = new();
        private long _written;   // sequence number of the next write
        private long _readNext;  // sequence number of the next item ReadNewSamples hands out

        public RingBuffer(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _items = new T[capacity];
        }

        public int Capacity => _items.Length;

        public void Write(T item)
        {
            lock (_gate)
            {
                _items[_written % _items.Length] = item;
                _written++;
            }
        }

        public bool TryGetLatest(out T item, out long sequence)
        {
            lock (_gate)
            {
                if (_written == 0)
                {
                    item = default!;
                    sequence = -1;
                    return false;
                }
                sequence = _written - 1;
                item = _items[sequence % _items.Length];
                return true;
            }
        }

        /// <summary>
        /// The items written since the last call, oldest first; those already overwritten are
        /// skipped. With nothing new the array is empty and firstSeq is lastSeq + 1.
        /// </summary>
        public T[] ReadNewSamples(out long firstSeq, out long lastSeq)
        {
            lock (_gate)
            {
                firstSeq = Math.Max(_readNext, _written - _items.Length);
                lastSeq = _written - 1;
                var result = new T[Math.Max(0, lastSeq - firstSeq + 1)];
                for (int i = 0; i < result.Length; i++)
                    result[i] = _items[(firstSeq + i) % _items.Length];
                _readNext = _written;
                return result;
            }
        }
    }
}
