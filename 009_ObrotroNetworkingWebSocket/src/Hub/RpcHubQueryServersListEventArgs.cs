namespace Obrotro.Networking.WebSocket.Hub
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Event data associated with a request for a list of servers to connect to.
    /// </summary>
    public sealed class RpcHubQueryServersListEventArgs : EventArgs
    {
        #region Construction

        /// <summary>
        /// Creates an instance of RpcHubQueryServersListEventArgs.
        /// </summary>
        /// <param name="rpcHubConnection">
        /// The RPC Hub Connection associated with the client requesting the list of servers.
        /// </param>
        /// <param name="currentRevisionNumber">
        /// The current server list revision number that the client has. 
        /// This should either be 0 if the client does not have a list already, 
        /// or will match the new revision number of the latest list retrieved.
        /// </param>
        public RpcHubQueryServersListEventArgs(
            RpcHubConnection rpcHubConnection,
            long currentRevisionNumber)
        {
            Connection = rpcHubConnection;
            // Zero means the client has no list. Otherwise this equals the NewRevisionNumber the
            // client received last, and a handler can compare it with its own revision to decide
            // whether the list has changed.
            CurrentRevisionNumber = currentRevisionNumber;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This is the RPC Hub connection that the message was received from.
        /// </summary>
        public RpcHubConnection Connection { get; }

        /// <summary>
        /// The client's current server list revision number.  This should either be 0 if the client 
        /// does not have a list already, or will match the new revision number of the latest list 
        /// retrieved.
        /// </summary>
        public long CurrentRevisionNumber { get; }

        /// <summary>
        /// This should be set to the new revision number for the list.
        /// </summary>
        public long NewRevisionNumber { get;set; }

        /// <summary>
        /// This should be set to the list of servers this client is allowed to connect to.  
        /// This list should contain the closest servers first.
        /// If left empty, the client will be obtaining a list each time it reconnects.
        /// </summary>
        public IReadOnlyDictionary<String,Uri> ServersList { get; set; }

        #endregion
    }
}
