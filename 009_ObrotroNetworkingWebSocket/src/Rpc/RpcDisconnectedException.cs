using System;
using System.ServiceModel;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>The connection of a call went down before the reply came, for the reason given.</summary>
    public class RpcDisconnectedException : CommunicationException
    {
        public RpcDisconnectedException(string message, DisconnectedReason reason, Exception innerException) : base(message, innerException)
        {
            Reason = reason;
        }

        public DisconnectedReason Reason { get; }
    }
}
