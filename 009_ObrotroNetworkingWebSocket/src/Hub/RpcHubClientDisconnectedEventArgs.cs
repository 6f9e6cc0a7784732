/*
 * Reports a closed hub connection with its revision, close description and any exception caught. A
 * handler can ask for a reconnect delay through ScheduleReconnectIn, which starts at zero.
 */
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientDisconnectedEventArgs : EventArgs
    {
        internal RpcHubClientDisconnectedEventArgs(RpcHubConnection rpcHubConnection,
                                                   long connectionsRevision,
                                                   string closeStatusDescription,
                                                   Exception exceptionCaught)
        {
            Connection = rpcHubConnection;
            ConnectionsRevision = connectionsRevision;
            CloseStatusDescription = closeStatusDescription;
            ExceptionCaught = exceptionCaught;
        }

        public RpcHubConnection Connection { get; }

        /// <summary>
        /// The value of the connection's revision.
        /// </summary>
        public long ConnectionsRevision { get; }

        public string CloseStatusDescription { get; }

        public Exception ExceptionCaught { get; }

        /// <summary>
        /// How long to wait from disconnect to retry connection to the Url.
        /// </summary>
        public TimeSpan ScheduleReconnectIn { get; set; } = TimeSpan.Zero;

        public string ReplacedBy
        {
            // Read from the connection's properties on each access rather than captured in the
            // constructor, so it reflects a MarkAsReplaced call made after this object was
            // created.
            get => Connection.GetReplacedBy();
        }
    }
}
