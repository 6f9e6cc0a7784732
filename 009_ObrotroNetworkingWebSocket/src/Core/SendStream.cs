using System;
using System.Net.WebSockets;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A message being written for sending: it grows by pooled segments and is sealed before it is queued.
    /// </summary>
    public sealed class SendStream : SegmentedStream
    {
        public SendStream() : this(WebSocketMessageType.Binary)
        {
        }

        public SendStream(WebSocketMessageType messageType)
        {
            m_messageType = messageType;
            m_pooled = true;
            m_segments = new ArraySegment<byte>[4];
            StaticArraySegmentPool.Instance.Acquire(out m_segments[0]);
            m_segmentCount = 1;
        }

        /// <summary>A sealed message of the given bytes, which are sent as they are.</summary>
        public SendStream(byte[] blob, WebSocketMessageType messageType = WebSocketMessageType.Binary)
        {
            m_messageType = messageType;
            m_segments = new[] { new ArraySegment<byte>(blob) };
            m_segmentCount = 1;
            m_length = blob.Length;
            m_sealedSegments = m_segments;
        }

        public override bool CanRead => false;

        public override bool CanWrite => m_sealedSegments == null;

        /// <summary>The header written straight into the first segment ends here; the payload follows it.</summary>
        public void SetStartingPosition(int position)
        {
            m_position = m_length = position;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            long end = m_position + count;
            while ((long)m_segmentCount * ArraySegmentPool.SegmentByteSize < end)
            {
                if (m_segmentCount == m_segments.Length)
                {
                    Array.Resize(ref m_segments, m_segments.Length * 2);
                }

                StaticArraySegmentPool.Instance.Acquire(out m_segments[m_segmentCount++]);
            }

            Copy(m_position, buffer, offset, count, true);
            m_position = end;
            if (end > m_length)
            {
                m_length = end;
            }
        }

        public override void WriteByte(byte value)
        {
            Write(new[] { value }, 0, 1);
        }

        /// <summary>Ends the message at its length; unused segments go back to the pool.</summary>
        public void Seal()
        {
            SealSegments();
            for (int i = m_sealedSegments.Length; i < m_segmentCount; i++)
            {
                StaticArraySegmentPool.Instance.Release(ref m_segments[i]);
            }

            m_segmentCount = m_sealedSegments.Length;
        }

        /// <summary>Ends the message at the given length, for bytes written into the first segment directly.</summary>
        public void Seal(int length)
        {
            m_length = length;
            Seal();
        }
    }
}
