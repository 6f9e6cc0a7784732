namespace Obrotro.Networking.WebSocket.Hub
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Event data associated with virtual connections being removed due to
	/// a server being sent a peer connectivity update.
	/// </summary>
	public sealed class RpcHubVirtualConnectionsRemovedEventArgs : EventArgs
	{
		#region Construction

		/// <summary>
		/// Creates an instance of RpcHubVirtualConnectionsRemovedEventArgs.
		/// </summary>
		/// <param name="rpcHubConnections">
		/// The list of removed RpcHubConnection instances.
		/// </param>
		/// <param name="revisionNumber">
		/// The new revision number.
		/// </param>
		public RpcHubVirtualConnectionsRemovedEventArgs(
			IList<RpcHubConnection> rpcHubConnections,
			long revisionNumber)
		{
			// The list is stored by reference, not copied, and the connections in it should be
			// treated as no longer reachable.
			Connections = rpcHubConnections;
			// This is the revision after the removals, comparable with the revisions carried by
			// addition events.
			RevisionNumber = revisionNumber;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the list of removed RpcHubConnection instances.
		/// </summary>
		public IList<RpcHubConnection> Connections { get; }

		/// <summary>
		/// This is the new revision number.
		/// </summary>
		public long RevisionNumber { get; }

		#endregion
	}
}
