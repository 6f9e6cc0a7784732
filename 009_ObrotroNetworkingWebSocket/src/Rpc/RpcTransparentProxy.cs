/*
 * A client-side proxy that turns calls on a contract type into lookups in a table of invokers
 * keyed by method. Create gets both the proxy object and that table from ProxyInvokersCache, then
 * Init binds them to one connection, timeout and service id. Each Invoke forwards its arguments
 * together with the current connection and timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [SecurityCritical]
    class RpcTransparentProxy : IRpcProxy
    {
        Type m_contractType;
        /// <summary>
        /// Init replaces this with the cached table. Ordinal keys mean a method key must match
        /// exactly, including case.
        /// </summary>
        Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>(StringComparer.Ordinal);
        RpcConnection m_connection;
        string m_serviceId;
        TimeSpan m_sendTimeout;

        internal static TContract Create<TContract>(RpcConnection connection, TimeSpan sendTimeout, string serviceId, bool fullMethodOverloading)
        {
            Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers;
            // The cache returns a factory delegate plus the invoker table, and
            // fullMethodOverloading is passed negated. The object the factory creates must derive
            // from RpcTransparentProxy and implement TContract, or the casts below throw
            // InvalidCastException.
            var proxyObj = ProxyInvokersCache.Instance.GetOrCreateProxyInvokers(connection.Owner, typeof(TContract), serviceId, !fullMethodOverloading, out invokers).Invoke();

            var proxy = (RpcTransparentProxy)proxyObj;
            proxy.Init(typeof(TContract), connection, sendTimeout, serviceId, invokers);
            return (TContract)proxyObj;
        }

        protected RpcTransparentProxy()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void Init(Type contractType, RpcConnection sender, TimeSpan sendTimeout, string serviceId, Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers)
        {
            m_contractType = contractType;
            m_connection = sender;
            m_sendTimeout = sendTimeout;
            // A null serviceId falls back to the contract's simple type name, for example IChat
            // for a contract named IChat.
            m_serviceId = serviceId ?? m_contractType.Name;
            m_invokers = invokers;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected object Invoke(string methodKey, object[] args)
        {
            Func<RpcConnection, TimeSpan, object[], object> invoker;
            // The timeout is read on each call, so setting SendTimeout affects later calls on this
            // proxy.
            if (m_invokers.TryGetValue(methodKey, out invoker))
                return invoker(m_connection, m_sendTimeout, args);
            throw new RpcOperationIdNotFoundException();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RpcTransparentProxy [Contract={0}, ServiceId={1}, SendTimeout={2}, ConnectionId={3}]",
                                 m_contractType, m_serviceId, m_sendTimeout, m_connection.ConnectionId);
        }

        public RpcConnection Connection
        {
            get { return m_connection; }
        }

        public string ServiceId
        {
            get { return m_serviceId; }
        }

        public TimeSpan SendTimeout
        {
            get { return m_sendTimeout; }
            set { m_sendTimeout = value; }
        }
    }
}
