namespace Obrotro.Networking.WebSocket.Hub
{
    #region Using Directives

    using System;
    using Core;

    #endregion

    /// <summary>
    /// Event data associated with a RpcHubConnection receiving and processing a
    /// properties message.
    /// </summary>
    public sealed class RpcHubServerPropertiesReceivedEventArgs : EventArgs
	{
        #region Private Member Variables

        // If set, we will send a response back to the client.
        private DynamicProperties m_response;

        #endregion

        #region Construction

        /// <summary>
        /// Creates an instance of
        /// RpcHubServerPropertiesReceivedEventArgs.
        /// </summary>
        public RpcHubServerPropertiesReceivedEventArgs(
			RpcHubConnection rpcHubConnection,
            DynamicProperties properties,
            PropertiesReceivedScenario scenario,
			bool isOneWay)
		{
			Connection = rpcHubConnection;
			Properties = properties;
            Scenario = scenario;
			IsOneWay = isOneWay;
        }

		#endregion

        #region Public Properties

		/// <summary>
		/// This is the RPC Hub Connection that the message was received from.
		/// </summary>
		public RpcHubConnection Connection { get; }

        /// <summary>
        /// This contains the properties that are being received.
        /// </summary>
        public DynamicProperties Properties { get; }

        /// <summary>
        /// Specifies the scenario that triggered sent the properties.
        /// </summary>
        public PropertiesReceivedScenario Scenario { get; }

		/// <summary>
		/// Specifies whether or not the caller is expecting a response.
		/// </summary>
		public bool IsOneWay { get; }

        /// <summary>
        /// If non-null, this contains the properties that are being sent back
        /// to the client.
        /// </summary>
        public DynamicProperties Response
        {
            get
            {
                return m_response;
            }

            // The setter enforces the one-way rule at the moment of assignment, so a handler fails
            // immediately rather than silently dropping a reply. Assigning null is also rejected
            // when IsOneWay is true.
            set
            {
                // A one-way caller waits for no reply, so a response would have nowhere to go.
                if (IsOneWay == true)
                {
                    throw new InvalidOperationException(
                        "Responses cannot be sent back to the caller when IsOneWay == true.");
                }
                // Leaving this null means no response is sent back to the client.
                m_response = value;
            }
        }

        #endregion
    }
}
