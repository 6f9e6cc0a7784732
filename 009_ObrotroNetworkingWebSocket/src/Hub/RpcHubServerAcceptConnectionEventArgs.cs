/*
 * Wraps the RPC server's accept-connection arguments for a hub host. Context, acceptance state,
 * rejection and ConnectionId pass through to the wrapped object. Host id, request URI, connect
 * sequence and time, accept data and three property bags are held here, and handlers can change
 * them. The gateway flag has no field of its own; it is a '*GatewayClient' entry copied into both
 * the client and the server connection property bags.
 */
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Net;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Host server side connection accept notification.
    /// </summary>
    public class RpcHubServerAcceptConnectionEventArgs : EventArgs
    {
        private readonly RpcServerAcceptConnectionEventArgs m_rpcAcceptConnectionEventArgs;
        private string m_hostId;
        private Uri m_requestUri;

        internal RpcHubServerAcceptConnectionEventArgs(RpcServerAcceptConnectionEventArgs rpcServerAcceptConnectionEventArgs,
                                                       string hostId,
                                                       Uri requestUri,
                                                       bool isGatewayClient,
                                                       int connectSequence,
                                                       DateTime connectTime)
        {
            m_rpcAcceptConnectionEventArgs = rpcServerAcceptConnectionEventArgs;
            m_hostId = hostId;
            m_requestUri = requestUri;
            // Runs the private IsGatewayClient setter. When the flag is true, it creates both
            // property bags; when false, it only removes entries, so both bags stay null.
            IsGatewayClient = isGatewayClient;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        public HttpListenerContext Context { get { return m_rpcAcceptConnectionEventArgs.Context; } }

        public bool IsAccepted { get { return m_rpcAcceptConnectionEventArgs.IsAccepted; } }
        public void Reject(int statusCode, string statusDescription) { m_rpcAcceptConnectionEventArgs.Reject(statusCode, statusDescription); }

        /// <summary>
        /// The string to use to identity this new connection.
        /// </summary>
        public string ConnectionId
        {
            get { return m_rpcAcceptConnectionEventArgs.ConnectionId; }
            private set { m_rpcAcceptConnectionEventArgs.ConnectionId = value; }
        }
        public object AcceptData { get; private set; } = null;
        /// <summary>
        /// Only stores the data; it does not change IsAccepted, which is read from the wrapped
        /// arguments.
        /// </summary>
        public void Accept(object acceptData) { AcceptData= acceptData; }

        /// <summary> The actual host-requested host identification. </summary>
        public string HostId
        {
            get { return m_hostId; }
            set { m_hostId = value; }
        }

        /// <summary> The actual host-requested  "path" to go on to along this host. </summary>
        public Uri RequestUri
        {
            get { return m_requestUri; }
            set { m_requestUri = value; }
        }

        public bool IsGatewayClient
        {
            // Reads only the client-side bag, so replacing ClientConnectionProperties after
            // construction changes what this returns.
            get { return ClientConnectionProperties.GetValueOrDefault<bool>("*GatewayClient", false, true); }
            private set
            {
                // True writes the flag into both bags, creating any that are missing; false
                // removes it from whichever bags exist, so the getter falls back to false.
                if (value)
                {
                    if (ClientConnectionProperties == null)
                        ClientConnectionProperties = new DynamicProperties();
                    ClientConnectionProperties["*GatewayClient"] = value;
                    if (ServerConnectionProperties == null)
                        ServerConnectionProperties = new DynamicProperties();
                    ServerConnectionProperties["*GatewayClient"] = value;
                }
                else
                {
                    ClientConnectionProperties?.Remove("*GatewayClient");
                    ServerConnectionProperties?.Remove("*GatewayClient");
                }
            }
        }

        public int ConnectSequence { get; set; }
        public DateTime ConnectTime { get; set; }

        public DynamicProperties ServerConnectionProperties { get; set; }

        public DynamicProperties ClientConnectionProperties { get; set; }

        /// <summary>
        /// Starts null; unlike the other two bags, the constructor never creates it.
        /// </summary>
        public DynamicProperties AcceptProperties { get; set; } = null;
    }
}
