/*
 * Wraps the RPC layer's accepted-connection arguments for hub use. Request URI, options,
 * connection id, acceptance state and rejection pass straight through to the wrapped object.
 * Hub-specific values come from the RpcHubAcceptData held in the wrapped AcceptData.
 * ConnectionProperties and Properties are created lazily on that accept data, so every reader of
 * the same accept data gets the same instances.
 */
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.ServiceModel;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientConnectionAcceptedEventArgs : EventArgs
    {
        private readonly RpcClientConnectionAcceptedEventArgs m_rpcClientConnectionAcceptedEventArgs;
        private readonly RpcHubAcceptData m_rpcHubAcceptData;

        public RpcHubClientConnectionAcceptedEventArgs(RpcClientConnectionAcceptedEventArgs rpcConnectionAcceptedEventArgs)
        {
            if (rpcConnectionAcceptedEventArgs == null)
                throw new ArgumentNullException("rpcConnectionAcceptedEventArgs");

            m_rpcClientConnectionAcceptedEventArgs = rpcConnectionAcceptedEventArgs;
            // The cast throws InvalidCastException when AcceptData is a non-null object of another
            // type. A null AcceptData passes the cast and fails only later, when a hub-specific
            // member such as HostId is read.
            m_rpcHubAcceptData = (RpcHubAcceptData)rpcConnectionAcceptedEventArgs.AcceptData;
        }

        public Uri RequestUri { get { return m_rpcClientConnectionAcceptedEventArgs.RequestUri; } }

        public ConnectOptions ConnectOptions { get { return m_rpcClientConnectionAcceptedEventArgs.ConnectOptions; } }

        public string ConnectionId { get { return m_rpcClientConnectionAcceptedEventArgs.ConnectionId; } }

        public bool IsAccepted { get { return m_rpcClientConnectionAcceptedEventArgs.IsAccepted; } }
        internal string RejectReason {  get { return m_rpcClientConnectionAcceptedEventArgs.RejectReason; } }

        /// <summary>
        /// Forwards to the wrapped arguments, so IsAccepted and RejectReason show the rejection as
        /// soon as this returns.
        /// </summary>
        public void Reject(string rejectReason) { m_rpcClientConnectionAcceptedEventArgs.Reject(rejectReason); }

        /// <summary>
        /// The identifying string or hostid of the Host we're communicating with.
        /// </summary>
        public string HostId { get { return m_rpcHubAcceptData.HostId; } }

        public DynamicProperties ConnectionProperties
        {
            get
            {
                // Double-checked lazy creation. The unlocked test keeps the usual path free of
                // locking. The second test under the lock stops two threads that both saw null
                // from each storing a different instance.
                if (m_rpcHubAcceptData.ConnectionProperties == null)
                {
                    lock (m_rpcHubAcceptData)
                    {
                        if (m_rpcHubAcceptData.ConnectionProperties == null)
                        {
                            DynamicProperties newProperties = new DynamicProperties();
                            // The full barrier keeps the new object's construction from being
                            // reordered after its publication, so a thread reading without the
                            // lock cannot see a half-built instance.
                            Thread.MemoryBarrier();
                            m_rpcHubAcceptData.ConnectionProperties = newProperties;
                        }
                    }
                }
                return (DynamicProperties)m_rpcHubAcceptData.ConnectionProperties;
            }
        }

        /// <summary>
        /// Same lazy pattern as ConnectionProperties, using a separate slot and the same lock
        /// object.
        /// </summary>
        public DynamicProperties Properties
        {
            get
            {
                if (m_rpcHubAcceptData.Properties == null)
                {
                    lock (m_rpcHubAcceptData)
                    {
                        if (m_rpcHubAcceptData.Properties == null)
                        {
                            DynamicProperties newProperties = new DynamicProperties();
                            Thread.MemoryBarrier();
                            m_rpcHubAcceptData.Properties = newProperties;
                        }
                    }
                }
                return (DynamicProperties)m_rpcHubAcceptData.Properties;
            }
        }
        /// <summary>
        /// The application's own payload, distinct from the RPC-level AcceptData, which holds the
        /// hub accept data wrapped here.
        /// </summary>
        public object AcceptData { get { return m_rpcHubAcceptData.AppData; } }
    }
}
