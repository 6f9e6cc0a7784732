namespace Obrotro.Networking.WebSocket.Hub
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Event data associated with a client receiving a list of servers to use.
    /// </summary>
    public sealed class RpcHubServersListReceivedEventArgs : EventArgs
    {
        #region Construction

        /// <summary>
        /// Creates an instance of RpcHubServersListReceivedEventArgs.
        /// </summary>
        /// <param name="rpcHubConnection">
        /// The RPC Hub Connection associated with the client requesting the list of servers.
        /// </param>
        /// <param name="serversList">
        /// The list of servers the client is allowed to connect to.  This should contain the 
        /// closest servers first.
        /// If empty, the client will be obtaining a list each time it reconnects.
        /// </param>
        /// <param name="newRevisionNumber">
        /// The new server list revision number that the client has. This 
        /// should either be 0 if the client does not have a list already. 
        /// </param>
        public RpcHubServersListReceivedEventArgs(
            RpcHubConnection rpcHubConnection,
            IReadOnlyDictionary<string, Uri> serversList,
            long newRevisionNumber)
        {
            // These are stored as given, without copying or validation, so the dictionary instance
            // is the one the sender built.
            Connection = rpcHubConnection;
            ServersList = serversList;
            // Zero indicates the client had no list before; any other value should be kept and
            // sent back later as CurrentRevisionNumber.
            NewRevisionNumber = newRevisionNumber;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This is the RPC Hub connection that the message was received from.
        /// </summary>
        public RpcHubConnection Connection { get; }

        /// <summary>
        /// The new server list revision number that the client has.  If updating the list,
        /// this should match the revision number of the latest list retrieved.  
        /// This should either be 0 if the client 
        /// does not have a list already.
        /// </summary>
        public long NewRevisionNumber { get; }

        /// <summary>
        /// This is the list of servers this client is allowed to connect to.  
        /// This list will contain the closest servers first.
        /// If empty, the client will be obtaining a list each time it reconnects.
        /// </summary>
        public IReadOnlyDictionary<String, Uri> ServersList { get; }

        #endregion
    }
}
