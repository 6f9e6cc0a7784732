namespace Obrotro.Networking.WebSocket.Hub
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// Event data associated with a connection attempt.
    /// </summary>
    public sealed class RpcHubServerConnectedEventArgs : EventArgs
    {
        #region Private Member Variables

        /// <summary>
        /// Most properties below forward to this object on every read rather than copying values at
        /// construction, so they reflect the accept event data as it is when read, and every such
        /// read needs it to be non-null.
        /// </summary>
        private readonly RpcHubServerAcceptConnectionEventArgs m_rpcHubServerAcceptConnectionEventArgs;

        #endregion

		#region Construction

		/// <summary>
		/// Creates an instance of RpcHubServerConnectedEventArgs.
		/// </summary>
		/// <param name="rpcHubConnection">
		/// The RPC Hub Connection associated with the connected client.
		/// </param>
		/// <param name="rpcHubServerAcceptConnectionEventArgs">
		/// Event data associated with the accept (connection request).
		/// </param>
		/// <param name="connectionsRevision">
		/// The new connections revision.
		/// </param>
		/// <param name="replacedConnectionId">
		/// The connection that was replaced by this one. If null then no other
		/// connection was replaced by this one.
		/// </param>
		internal RpcHubServerConnectedEventArgs(
			RpcHubConnection rpcHubConnection,
			RpcHubServerAcceptConnectionEventArgs
				rpcHubServerAcceptConnectionEventArgs,
			long connectionsRevision,
			string replacedConnectionId)
		{
			// This is the connection object already handed out by the accept step, not a new one,
			// so the application can match it by reference.
			Connection = rpcHubConnection;
			m_rpcHubServerAcceptConnectionEventArgs =
				rpcHubServerAcceptConnectionEventArgs;
			// Each connect changes the connection set, so this revision lets a listener order
			// connect and disconnect events or detect one it missed.
			ConnectionsRevision = connectionsRevision;
			// Null means a fresh connection; a non-null id names an earlier connection that this
			// one supersedes, so handlers should treat that old id as gone.
			Replaces = replacedConnectionId;
		}

		#endregion

        #region Public Properties

        /// <summary>
		/// This is the connection to the connected client. This is the same
		/// connection object that was returned from an earlier call to
		/// IHubServerConnection.AcceptConnection().
		/// </summary>
        public RpcHubConnection Connection { get; }

        /// <summary>
		/// Get the application-specific data that was passed into the
		/// HubServerConnection constructor when creating the
		/// RpcHubServerConnection. This will only be null if the
		/// application passed in null for this parameter.
		/// </summary>
		public object AcceptData
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs.AcceptData;
			}
		}

        /// <summary>
        /// Get the "Host" header value only.
        /// </summary>
        public string HostId
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs.HostId;
			}
		}

		/// <summary>
		/// Get the request URI from the accepted socket generally containing
		/// the path and the query portion of a URI.
		/// </summary>
		public Uri RequestUri
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs.RequestUri;
			}
		}
        /// <summary>
        /// Get a flag that denotes whether the client is a gateway client.
        /// </summary>
        public bool IsGatewayClient
        {
            get
            {
                return m_rpcHubServerAcceptConnectionEventArgs.IsGatewayClient;
            }
        }

		/// <summary>
		/// Get the connection sequence number starting at 1 for the first
		/// connection and incrementing for each successful connection request.
		/// </summary>
		public long ConnectSequence
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs.ConnectSequence;
			}
		}

		/// <summary>
		/// Get the DateTime representing when the connect occurred.
		/// </summary>
		public DateTime ConnectTime
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs.ConnectTime;
			}
		}

		/// <summary>
		/// Holds dynamic properties used to pass server connection specific
		/// properties between a server application and a HubServerConnection.
		/// </summary>
		public Core.DynamicProperties ServerConnectionProperties
		{
			get
			{
				// The same DynamicProperties instance seen during accept is returned, so values
				// written there are visible here and later writes are shared.
				return m_rpcHubServerAcceptConnectionEventArgs
					.ServerConnectionProperties;
			}
		}

		/// <summary>
		/// Holds dynamic properties used to pass client connection specific
		/// properties between a server application and a HubServerConnection.
		/// </summary>
		public Core.DynamicProperties ClientConnectionProperties
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs
					.ClientConnectionProperties;
			}
		}

		/// <summary>
		/// Holds dynamic properties used to pass accept-specific
		/// properties between a server application and an RpcHubServerConnection.
		/// </summary>
		public Core.DynamicProperties AcceptProperties
		{
			get
			{
				return m_rpcHubServerAcceptConnectionEventArgs.AcceptProperties;
			}
		}

		/// <summary>
		/// The new connections revision.
		/// </summary>
		public long ConnectionsRevision { get; }

		/// <summary>
		/// The connection that was replaced by this one. If null then no other
		/// connection was replaced by this one.
		/// </summary>
		public string Replaces { get; }

		#endregion
	}
}
