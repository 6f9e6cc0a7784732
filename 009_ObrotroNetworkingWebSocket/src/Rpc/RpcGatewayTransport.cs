/*
 * A plain WebSocket transport that reports itself as a gateway and copies a stored GatewayHeader
 * over a header slot in outgoing packets. InitGatewayHeader must run before OverwriteHeader, or
 * the copied header holds default values.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    sealed class RpcGatewayTransport : RpcWebSocketTransport, IRpcWebSocketTransport
    {
        GatewayHeader m_gatewayHeader;

        bool IRpcWebSocketTransport.IsGateway
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p)
        {
            *p = m_gatewayHeader;
        }

        /// <summary>
        /// Returns null, as the plain transport does; only RpcVirtualTransport returns a connection
        /// here.
        /// </summary>
        RpcConnection IRpcWebSocketTransport.Gateway
        {
            get { return null; }
        }

        public RpcGatewayTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendMultipleAcks, sendQueueThreadPool)
        {
        }

        public override void InitGatewayHeader(string connectionId)
        {
            // Flags is 1 here, while RpcVirtualTransport builds the same header with 0.
            // connectionId must parse as a Guid, or the Guid constructor throws.
            m_gatewayHeader = new GatewayHeader
            {
                Subject = new Guid(connectionId),
                Flags = 1,
                Reserved1 = 0,
                Reserved2 = 0,
                Reserved3 = 0
            };
        }
    }
}
