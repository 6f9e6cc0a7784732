/*
 * Describes one outgoing connection attempt before it is made. Uri and ConnectOptions are writable
 * and Skip can be set, so a handler can change or decline the attempt. The host id, URI
 * properties, connect sequence and connect time are fixed in the constructor.
 */
using Obrotro.Networking.WebSocket.Core;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientConnectingEventArgs : EventArgs
    {
        public RpcHubClientConnectingEventArgs(Uri uri, ConnectOptions connectOptions, bool isAdditionalServer, string hostId, DynamicProperties uriProperties, int connectSequence, DateTime connectTime)
        {
            Uri = uri;
            ConnectOptions = connectOptions;
            IsAdditionalServer = isAdditionalServer;
            HostId = hostId;
            UriProperties = uriProperties;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        public Uri Uri { get; set; }
        public ConnectOptions ConnectOptions { get; set; }
        /// <summary>
        /// Starts false and changes only if a handler sets it.
        /// </summary>
        public bool Skip { get; set; } = false;

        public bool IsAdditionalServer { get; }

        public string HostId { get; }

        public DynamicProperties UriProperties { get; }

        public int ConnectSequence { get; }
        public DateTime ConnectTime { get; }
    }
}
