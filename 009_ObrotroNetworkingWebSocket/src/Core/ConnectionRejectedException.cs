using System;
using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>The server, or a handler of the connecting side, refused the connection; the message says why.</summary>
    public class ConnectionRejectedException : CommunicationException
    {
        public ConnectionRejectedException(string message) : base(message)
        {
        }

        public ConnectionRejectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
