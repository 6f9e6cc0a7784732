/*
 * Gives handlers the connection that is about to be disconnected, together with a properties
 * object. Both are fixed in the constructor, and the properties object is exposed as passed in, so
 * a handler can change its contents but not swap it.
 */
using Obrotro.Networking.WebSocket.Core;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientPreDisconnectEventArgs : EventArgs
    {
        public RpcHubClientPreDisconnectEventArgs(RpcHubConnection rpcHubConnection, DynamicProperties properties)
        {
            Connection = rpcHubConnection;
            Properties = properties;
        }

        public RpcHubConnection Connection { get; }

        public DynamicProperties Properties { get; }
    }
}
