/*
 * Delivers properties received on a hub connection, together with the scenario that produced them.
 * A handler can set a Response unless the exchange is one-way.
 */
using Obrotro.Networking.WebSocket.Core;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientPropertiesReceivedEventArgs : EventArgs
    {
        private DynamicProperties m_response;

        public RpcHubClientPropertiesReceivedEventArgs(RpcHubConnection rpcHubConnection, DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
        {
            Connection = rpcHubConnection;
            Properties = properties;
            IsOneWay = isOneWay;
            Scenario = scenario;
        }

        public RpcHubConnection Connection { get; }

        public DynamicProperties Properties { get; }
        public PropertiesReceivedScenario Scenario { get; }

        public bool IsOneWay { get; }

        public DynamicProperties Response
        {
            get { return m_response; }
            set
            {
                // Setting Response, even to null, throws when IsOneWay is true, so handlers need
                // to check IsOneWay first; reading is allowed either way and returns null until
                // set.
                if (IsOneWay)
                    throw new InvalidOperationException("Responses cannot be sent back to the caller when IsOneWay is True.");
                m_response= value;
            }
        }
    }
}
