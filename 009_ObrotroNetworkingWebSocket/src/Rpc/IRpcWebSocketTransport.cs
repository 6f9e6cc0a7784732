/*
 * Internal WebSocket transport contract: enqueue segmented streams, send an acknowledgement, close
 * with a reason and an optional timeout, and write headers for RPC, blob or streaming payloads; it
 * also exposes a gateway connection and virtual or gateway flags.
 */
using System;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal interface IRpcWebSocketTransport
    {
        bool IsVirtual { get; }

        bool IsGateway { get; }

        void EnqueueStream(SegmentedStream segmentedStream);

        void SendAck();

        Task<bool> CloseAsync(DisconnectedReason reason, string? statusDescription = null);
        Task<bool> CloseAsync(DisconnectedReason reason, TimeSpan timeout, string? statusDescription = null);

        bool IsClosedOrClosing { get; }

        /// <summary>
        /// These take raw byte pointers, so managed buffers must be pinned, and every buffer must
        /// be large enough for what is written.
        /// </summary>
        unsafe int InitForRpcPacket(byte* p);
        unsafe int InitForBlob(byte* p);
        unsafe int InitForStreaming(byte* p, int id);

        unsafe void OverwriteHeader(GatewayHeader* p);
            
        RpcConnection Gateway { get; }
    }
}
