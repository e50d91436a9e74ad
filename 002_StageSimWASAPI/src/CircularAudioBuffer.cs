/*
 * Keeps a fixed-capacity ring of float samples behind one lock. Three shared positions describe
 * it: _readIndex is the oldest stored sample, _count is how many are stored, and _writeIndex is
 * always (_readIndex + _count) modulo capacity. Write appends and, when the ring is full, moves
 * past the oldest samples instead of refusing data. Read and ReadLatest drain from the read
 * position, and Reset empties the ring without clearing the array.
 */
using System;

namespace StageSimWASAPI
{
    /// <summary>
    /// A thread-safe circular buffer for float audio samples.
    /// Supports overwriting the oldest data when full, and providing the latest N samples.
    /// </summary>
    public class CircularAudioBuffer
    {
        private readonly float[] _buffer;
        private int _writeIndex;
        private int _readIndex;
        private int _count;
        private readonly object _lock = new object();

        public CircularAudioBuffer(int capacity)
        {
            _buffer = new float[capacity];
            _writeIndex = 0;
            _readIndex = 0;
        }

        public void Write(float[] data, int offset, int count)
        {
            lock (_lock)
            {
                // If writing more than capacity, preserve the latest part
                if (count > _buffer.Length)
                {
                    // Keeps only the newest capacity samples; with capacity 4 and count 6, offset
                    // moves forward by 2 and 4 samples are written.
                    offset += (count - _buffer.Length);
                    count = _buffer.Length;
                }

                // Overwrite is how many samples will not fit in the free space; with capacity 8, 6
                // stored and 4 written, overwrite is 2, so the two oldest are dropped and the ring
                // ends full at 8.
                int overwrite = count - (_buffer.Length - _count);
                if (overwrite > 0)
                {
                    _readIndex = (_readIndex + overwrite) % _buffer.Length;
                    _count -= overwrite;
                }

                // The copy is split where the array ends, and the rest wraps to index 0.
                int contiguous = Math.Min(count, _buffer.Length - _writeIndex);
                System.Array.Copy(data, offset, _buffer, _writeIndex, contiguous);
                if (count - contiguous > 0)
                {
                    System.Array.Copy(data, offset + contiguous, _buffer, 0, count - contiguous);
                }

                _writeIndex = (_writeIndex + count) % _buffer.Length;
                _count += count;
            }
        }

        public int Read(float[] data, int offset, int count)
        {
            lock (_lock)
            {
                // Returns fewer samples than requested, or 0 when empty, rather than waiting for
                // data.
                int toRead = Math.Min(count, _count);
                int contiguous = Math.Min(toRead, _buffer.Length - _readIndex);
                System.Array.Copy(_buffer, _readIndex, data, offset, contiguous);
                if (toRead - contiguous > 0)
                {
                    System.Array.Copy(_buffer, 0, data, offset + contiguous, toRead - contiguous);
                }

                _readIndex = (_readIndex + toRead) % _buffer.Length;
                _count -= toRead;
                return toRead;
            }
        }

        /// <summary>
        /// Reads the latest 'count' samples from the buffer. 
        /// If the buffer has more samples than requested, it discards the oldest.
        /// </summary>
        public int ReadLatest(float[] data, int offset, int count)
        {
            lock (_lock)
            {
                // Returns 0 and leaves the buffer untouched when fewer than count samples are
                // stored; after a successful call the buffer is empty.
                if (_count < count) return 0;

                // Discard everything older than the latest 'count'
                int discardCount = _count - count;
                _readIndex = (_readIndex + discardCount) % _buffer.Length;
                _count -= discardCount;

                int contiguous = Math.Min(count, _buffer.Length - _readIndex);
                System.Array.Copy(_buffer, _readIndex, data, offset, contiguous);
                if (count - contiguous > 0)
                {
                    System.Array.Copy(_buffer, 0, data, offset + contiguous, count - contiguous);
                }

                _readIndex = (_readIndex + count) % _buffer.Length;
                _count -= count;
                return count;
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                // The old samples stay in the array but are no longer counted.
                _readIndex = _writeIndex;
                _count = 0;
            }
        }
    }
}
