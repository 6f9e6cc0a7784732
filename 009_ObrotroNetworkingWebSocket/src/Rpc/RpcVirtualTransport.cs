/*
 * A transport with no socket of its own: outgoing streams become work items on the connection
 * passed to the constructor, which Gateway also returns. Every packet starts with a 22-byte
 * Header, a size field followed by a GatewayHeader naming the target connection, and then two
 * marker bytes. The Init methods write these and return the offset where the payload begins. Acks
 * are dropped, and closing only detaches the connection.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    sealed class RpcVirtualTransport : IRpcWebSocketTransport
    {
        RpcConnection m_connection;
        Header m_sendHeader;

        bool IRpcWebSocketTransport.IsVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        bool IRpcWebSocketTransport.IsGateway
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        /// <summary>
        /// Both marker bytes are 0xFF for an RPC packet. The return value, sizeof(Header) + 2, is
        /// where the caller writes the body.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForRpcPacket(byte* p)
        {
            *(Header*)p = m_sendHeader;
            *(short*)(p + sizeof(Header)) = unchecked((short)0xFFFF);
            return sizeof(Header) + 2;
        }

        /// <summary>
        /// On a little-endian machine the marker bytes are 0xFF then 0xFE, the same pair
        /// RpcWebSocketTransport writes for a blob after its two zero bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForBlob(byte* p)
        {
            *(Header*)p = m_sendHeader;
            *(short*)(p + sizeof(Header)) = unchecked((short)0xFEFF);
            return sizeof(Header) + 2;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForStreaming(byte* p, int id)
        {
            *(Header*)p = m_sendHeader;
            // The stream id is written big-endian and only its low 16 bits are kept; id 0x0102
            // becomes bytes 0x01, 0x02.
            p[sizeof(Header)] = (byte)((id >> 8) & 0xFF);
            p[sizeof(Header) + 1] = (byte)(id & 0xFF);
            return sizeof(Header) + 2;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p)
        {
            throw new NotSupportedException();
        }

        RpcConnection IRpcWebSocketTransport.Gateway
        {
            get { return m_connection; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.EnqueueStream(SegmentedStream segmentedStream)
        {
            // The stream is not sent by this object but queued on the connection as a work item.
            m_connection.EnqueueWorkItem(new RpcWorkItem { BytesStream = segmentedStream });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.SendAck()
        {
            // do nothing for virtual connection
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        Task<bool> IRpcWebSocketTransport.CloseAsync(DisconnectedReason reason, string statusDescription)
        {
            // An atomic swap to null: only the first close returns true and later ones return
            // false. Afterwards Gateway is null and IsClosedOrClosing is true.
            return Task.FromResult(Interlocked.Exchange(ref m_connection, null) != null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        Task<bool> IRpcWebSocketTransport.CloseAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription)
        {
            return Task.FromResult(Interlocked.Exchange(ref m_connection, null) != null);
        }

        bool IRpcWebSocketTransport.IsClosedOrClosing
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Copied once, so a concurrent close cannot null the field between the check and
                // the call.
                var conn = m_connection;
                return conn == null || conn.IsClosedOrClosing;
            }
        }

        public RpcVirtualTransport(RpcConnection connection)
        {
            m_connection = connection;
        }

        public unsafe void InitHeader(string connectionId)
        {
            m_sendHeader = new Header
            {
                Size = (ushort)(sizeof(GatewayHeader) << 8),
                Gateway = new GatewayHeader
                {
                    Subject = new Guid(connectionId),
                    Flags = 0,
                    Reserved1 = 0,
                    Reserved2 = 0,
                    Reserved3 = 0
                }
            };
        }

        /// <summary>
        /// Explicit layout placing Gateway at offset 2 inside 22 bytes; the Init methods add
        /// sizeof(Header) to the marker length.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 22)]
        struct Header
        {
            [FieldOffset(0)]
            public ushort Size;
            [FieldOffset(2)]
            public GatewayHeader Gateway;
        }
    }
}
