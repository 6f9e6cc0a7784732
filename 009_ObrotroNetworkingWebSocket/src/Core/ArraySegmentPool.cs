using System;
using System.Collections.Concurrent;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A pool of equal-sized buffers, handed out as segments of <see cref="SegmentByteSize"/> bytes; the transports
    /// receive into them and the send streams write into them.
    /// </summary>
    public sealed class ArraySegmentPool
    {
        public const int SegmentByteSize = 16 * 1024;

        /// <summary>Buffers kept for reuse at most; further released buffers are left to the collector.</summary>
        private const int MaxPooledArrays = 1024;

        private readonly ConcurrentBag<byte[]> m_arrays = new ConcurrentBag<byte[]>();

        public void Acquire(out ArraySegment<byte> segment)
        {
            byte[] array;
            if (!m_arrays.TryTake(out array))
            {
                array = new byte[SegmentByteSize];
            }

            segment = new ArraySegment<byte>(array, 0, SegmentByteSize);
        }

        /// <summary>Takes a segment back, whatever its count, and clears the caller's copy.</summary>
        public void Release(ref ArraySegment<byte> segment)
        {
            var array = segment.Array;
            segment = default(ArraySegment<byte>);
            if (array != null && array.Length == SegmentByteSize && m_arrays.Count < MaxPooledArrays)
            {
                m_arrays.Add(array);
            }
        }
    }

    /// <summary>The library's shared <see cref="ArraySegmentPool"/>.</summary>
    public static class StaticArraySegmentPool
    {
        public static readonly ArraySegmentPool Instance = new ArraySegmentPool();
    }
}
