namespace Obrotro.Networking.WebSocket.Hub
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// Event data associated with a RpcHubConnection being disconnected.
    /// </summary>
    public sealed class RpcHubServerDisconnectedEventArgs : EventArgs
    {
		#region Construction

		/// <summary>
		/// Creates an instance of
		/// RpcHubServerDisconnectedEventArgs.
		/// </summary>
		/// <param name="rpcHubConnection">
		/// The RPC Hub Connection associated with the disconnected client.
		/// </param>
		/// <param name="connectionsRevision">
		/// The new connections revision.
		/// </param>
		/// <param name="exceptionCaught">
		/// Specifies the exception that was caught. If the RpcHubConnection is
		/// being closed normally then this value is null.
		/// </param>
		internal RpcHubServerDisconnectedEventArgs(
			RpcHubConnection rpcHubConnection,
			long connectionsRevision,
			Exception exceptionCaught)
		{
			// No null check is made, so the connection may be null only if the caller passes null.
			Connection = rpcHubConnection;
			// This is the revision after the removal, so it can be compared with the revision from
			// the matching connect event.
			ConnectionsRevision = connectionsRevision;
			// Null means a normal close; any non-null value means the connection ended because of
			// a failure.
			ExceptionCaught = exceptionCaught;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the connection
		/// </summary>
		public RpcHubConnection Connection { get; }

		/// <summary>
		/// The new connections revision.
		/// </summary>
		public long ConnectionsRevision { get; }

		/// <summary>
		/// Specifies the exception that was caught. If the RpcHubConnection is
		/// being closed normally then this value is null.
		/// </summary>
		public Exception ExceptionCaught { get; }

		#endregion
	}
}
