/*
 * Carries the details of a newly registered hub connection to event handlers. It holds the
 * connection itself, plus the request URI, connect options and application accept data taken from
 * the earlier accept-stage arguments. It also holds the connections revision at registration and
 * the id of any connection it replaced. All values are set once in the constructor and are
 * read-only afterwards.
 */
using Obrotro.Networking.WebSocket.Core;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientConnectedEventArgs : EventArgs
    {
        internal RpcHubClientConnectedEventArgs(RpcHubConnection rpcHubConnection, RpcHubClientConnectionAcceptedEventArgs rpcHubConnectionAcceptedEventArgs, long connectionsRevision, string replacedConnectionId)
        {
            Connection = rpcHubConnection;
            // These three values are read from the accept arguments once, here, so any later
            // change behind those arguments does not show up in this object.
            RequestUri = rpcHubConnectionAcceptedEventArgs.RequestUri;
            ConnectOptions = rpcHubConnectionAcceptedEventArgs.ConnectOptions;
            AcceptData = rpcHubConnectionAcceptedEventArgs.AcceptData;
            ConnectionsRevision = connectionsRevision;
            Replaces = replacedConnectionId;
        }

        public RpcHubConnection Connection { get; }

        public Uri RequestUri { get; }
        public ConnectOptions ConnectOptions { get; }
        public object AcceptData { get; }

        /// <summary>
        /// The <see cref="ConnectionsRevision"/> when this connection made it into our list of connections.
        /// </summary>
        public long ConnectionsRevision { get; }

        /// <summary>
        /// The connection that this connection replaces.
        /// </summary>
        public string Replaces { get; }
    }
}
