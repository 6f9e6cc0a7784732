using System;
using System.Net.WebSockets;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A received message over the transport's receive segments. The transport reuses the segments for the next
    /// message unless <see cref="IsSegmentsOwner"/> is set: then they belong to this stream, which returns them to
    /// the pool on <see cref="SegmentedStream.Cleanup"/>.
    /// </summary>
    public sealed class ReceiveStream : SegmentedStream
    {
        /// <summary>The leading short and the gateway header that follows it.</summary>
        private static readonly unsafe int GatewayHeaderEnd = 2 + sizeof(GatewayHeader);

        public bool IsSegmentsOwner
        {
            get => m_pooled;
            set => m_pooled = value;
        }

        public override bool CanRead => true;

        public override bool CanWrite => false;

        public void Init(ArraySegment<byte>[] segments, int segmentCount, long messageSize, WebSocketMessageType messageType)
        {
            m_segments = segments;
            m_segmentCount = segmentCount;
            m_length = messageSize;
            m_messageType = messageType;
            m_position = 0;
            m_sealedSegments = null;
            m_pooled = false;
        }

        public byte PeekFirstByte()
        {
            return m_segments[0].Array[m_segments[0].Offset];
        }

        public void PositionAfterTwoShorts()
        {
            m_position = 4;
        }

        /// <summary>After the leading short, the gateway header and the channel short that follows it.</summary>
        public void PositionAfterGatewayHeader()
        {
            m_position = GatewayHeaderEnd + 2;
        }

        /// <summary>Reads the gateway header from the current position (after the leading short).</summary>
        public byte[] ReadGatewayHeader()
        {
            var header = new byte[GatewayHeaderEnd - 2];
            if (Read(header, 0, header.Length) != header.Length)
            {
                throw new System.IO.EndOfStreamException();
            }

            return header;
        }

        /// <summary>Puts a rewritten gateway header back into the message, then makes the message sendable.</summary>
        public void WriteGatewayHeaderAndReuseForSend(byte[] gatewayHeader)
        {
            Copy(2, gatewayHeader, 0, gatewayHeader.Length, true);
            ReuseForSend();
        }

        /// <summary>Makes the received message a stream to send on as it is; it then owns its segments.</summary>
        public void ReuseForSend()
        {
            m_sealedSegments = GetSegments();
            m_pooled = true;
            m_position = 0;
            Next = null;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
