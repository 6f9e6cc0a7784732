namespace Obrotro.Networking.WebSocket.Hub
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Event data associated with virtual connections being added due to
	/// a server being sent a peer connectivity update.
	/// </summary>
	public sealed class RpcHubVirtualConnectionsAddedEventArgs : EventArgs
	{
		#region Construction

		/// <summary>
		/// Creates an instance of RpcHubVirtualConnectionsAddedEventArgs.
		/// </summary>
        /// <param name="rpcHubConnections">
        /// The list of added RpcHubConnection instances.
        /// </param>
        /// <param name="revisionNumber">
        /// The new revision number.
        /// </param>
        public RpcHubVirtualConnectionsAddedEventArgs(
			IList<RpcHubConnection> rpcHubConnections,
			long revisionNumber)
		{
			// The list is stored by reference, not copied, so later changes the owner makes to it
			// show through Connections.
			Connections = rpcHubConnections;
			// This is the revision after the additions, shared in sequence with removal events, so
			// it is useful for ordering peer connectivity updates.
			RevisionNumber = revisionNumber;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the list of added RpcHubConnection instances.
		/// </summary>
		public IList<RpcHubConnection> Connections { get; }

		/// <summary>
		/// This is the new revision number.
		/// </summary>
		public long RevisionNumber { get; }

		#endregion
	}
}
