using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A message held in a list of buffer segments (<see cref="ArraySegmentPool"/>), sent as one WebSocket message.
    /// Streams queued together are chained through <see cref="Next"/>.
    /// </summary>
    public abstract class SegmentedStream : Stream
    {
        protected ArraySegment<byte>[] m_segments;
        protected int m_segmentCount;
        protected long m_length;
        protected long m_position;
        protected WebSocketMessageType m_messageType = WebSocketMessageType.Binary;

        /// <summary>True while the segments came from the pool and go back to it on <see cref="Cleanup"/>.</summary>
        protected bool m_pooled;

        /// <summary>The segments as they are sent: the used ones, each cut to the bytes it holds.</summary>
        protected ArraySegment<byte>[] m_sealedSegments;

        /// <summary>The next stream of the chain that is sent after this one.</summary>
        public SegmentedStream Next;

        /// <summary>Completed when the stream has gone out and the peer's acknowledgements allow more.</summary>
        public TaskCompletionSource<object> AckedTcs;

        public ArraySegment<byte>[] GetSegments()
        {
            if (m_sealedSegments != null)
            {
                return m_sealedSegments;
            }

            if (m_segments.Length == m_segmentCount)
            {
                return m_segments;
            }

            var segments = new ArraySegment<byte>[m_segmentCount];
            Array.Copy(m_segments, segments, m_segmentCount);
            return segments;
        }

        public WebSocketMessageType GetMessageType() => m_messageType;

        public long GetLength() => m_length;

        public long GetPosition() => m_position;

        public override long Length => m_length;

        public override long Position
        {
            get => m_position;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                m_position = value;
            }
        }

        public override bool CanSeek => true;

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? m_position : m_length) + offset;
            return m_position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = Copy(m_position, buffer, offset, (int)Math.Min(count, Math.Max(0, m_length - m_position)), false);
            m_position += read;
            return read;
        }

        public override int ReadByte()
        {
            if (m_position >= m_length)
            {
                return -1;
            }

            int inSegment;
            var segment = m_segments[Locate(m_position, out inSegment)];
            m_position++;
            return segment.Array[segment.Offset + inSegment];
        }

        /// <summary>Returns pooled segments to the pool; the stream holds no data afterwards.</summary>
        public void Cleanup()
        {
            var segments = m_segments;
            if (segments == null)
            {
                return;
            }

            m_segments = null;
            m_sealedSegments = null;
            if (m_pooled)
            {
                for (int i = 0; i < m_segmentCount; i++)
                {
                    StaticArraySegmentPool.Instance.Release(ref segments[i]);
                }
            }

            m_segmentCount = 0;
        }

        /// <summary>Cuts the used segments to the bytes that they hold, for sending.</summary>
        protected void SealSegments()
        {
            var sealedSegments = new ArraySegment<byte>[Math.Max(1, (int)((m_length + ArraySegmentPool.SegmentByteSize - 1) / ArraySegmentPool.SegmentByteSize))];
            long remaining = m_length;
            for (int i = 0; i < sealedSegments.Length; i++)
            {
                var segment = m_segments[i];
                int count = (int)Math.Min(remaining, ArraySegmentPool.SegmentByteSize);
                sealedSegments[i] = new ArraySegment<byte>(segment.Array, segment.Offset, count);
                remaining -= count;
            }

            m_sealedSegments = sealedSegments;
        }

        /// <summary>Copies between the segments, from the given position on, and a buffer; both ways.</summary>
        protected int Copy(long position, byte[] buffer, int offset, int count, bool intoSegments)
        {
            int done = 0;
            while (done < count)
            {
                int inSegment;
                var segment = m_segments[Locate(position, out inSegment)];
                int chunk = Math.Min(count - done, segment.Count - inSegment);
                if (intoSegments)
                {
                    Buffer.BlockCopy(buffer, offset + done, segment.Array, segment.Offset + inSegment, chunk);
                }
                else
                {
                    Buffer.BlockCopy(segment.Array, segment.Offset + inSegment, buffer, offset + done, chunk);
                }

                done += chunk;
                position += chunk;
            }

            return done;
        }

        /// <summary>The segment that holds a position, and the position's offset in it (segments may be partly filled).</summary>
        private int Locate(long position, out int inSegment)
        {
            int index = 0;
            while (position >= m_segments[index].Count)
            {
                position -= m_segments[index].Count;
                index++;
            }

            inSegment = (int)position;
            return index;
        }
    }
}
