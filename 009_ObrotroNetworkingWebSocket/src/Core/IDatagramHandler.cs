/*
 * Internal callbacks for the owner of a datagram connection: each received stream, the
 * disconnection with its reason, description and optional exception, and counts of bytes sent.
 */
using System;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    internal interface IDatagramHandler
    {
        bool IsClient { get; }

        void DatagramReceived(ReceiveStream receiveStream);
        Task DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught = null);
        void AddBytesSent(long count);
    }
}
