using System;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A connection that the server has accepted, before the client sets it up: handlers may read the server's
    /// accept data, change the connection's tag, or reject it.
    /// </summary>
    public class RpcClientConnectionAcceptedEventArgs : EventArgs
    {
        internal RpcClientConnectionAcceptedEventArgs(Uri requestUri, ConnectOptions connectOptions, object connectTag, string connectionId, object acceptData, CancellationToken cancellationToken)
        {
            RequestUri = requestUri;
            ConnectOptions = connectOptions;
            ConnectTag = connectTag;
            AcceptTag = connectTag;
            ConnectionId = connectionId;
            AcceptData = acceptData;
            CancellationToken = cancellationToken;
        }

        public Uri RequestUri { get; }

        public ConnectOptions ConnectOptions { get; }

        /// <summary>The tag that the caller gave the connect.</summary>
        public object ConnectTag { get; }

        /// <summary>The tag that the connection gets; the connect's tag unless a handler changes it.</summary>
        public object AcceptTag { get; set; }

        public string ConnectionId { get; }

        /// <summary>The data that the server sent with its connect reply.</summary>
        public object AcceptData { get; }

        public CancellationToken CancellationToken { get; }

        public bool IsAccepted => RejectReason == null;

        public string RejectReason { get; private set; }

        /// <summary>Rejects the connection: the client closes it with the reason and the connect fails.</summary>
        public void Reject(string rejectReason)
        {
            RejectReason = rejectReason ?? string.Empty;
        }
    }
}
