/*
 * Builds and caches per-connection proxies for one contract type. The constructor settles the
 * service ID, overloading rule and send timeout from the RpcProxy settings, falling back to the
 * contract's type name, full overloading and the owner's timeout. GetProxy keeps the typed proxy
 * in the connection's m_proxies slot at the service index. GetDynamicProxy uses a slot offset by
 * the owner's factory count and grows the array when it is too short. Both use double-checked
 * locking on the connection, and a dynamic proxy reaches the typed one through GetConvertProxy.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal class RpcProxyFactory<TContract> : IRpcProxyFactory<TContract>, IRpcProxyFactory

        where TContract : class
    {
        private readonly RpcClient m_owner;
        internal string m_serviceId;
        private readonly int m_serviceIndex;
        private readonly TimeSpan m_sendTimeout;
        /// <summary>
        /// Stays true unless the RpcProxy sets FullMethodOverloading explicitly; the constructor is
        /// the only place that changes it.
        /// </summary>
        private readonly bool m_fullMethodOverloading = true; // Default method overloading rule is Full.


        public RpcClient Owner { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner; } }

        public Type ContractType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return typeof(TContract); } }

        public string ServiceId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_serviceId; } }

        public TimeSpan SendTimeout { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_sendTimeout; } }

        public bool FullMethodOverloading { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_fullMethodOverloading; } }


        public RpcProxyFactory(RpcClient owner, int serviceIndex, RpcProxy rpcProxy)
        {
            m_owner = owner;
            m_serviceIndex = serviceIndex;

            // Without a ServiceId the contract's simple type name is used, so an ICalculator
            // contract gets "ICalculator".
            m_serviceId = rpcProxy.ServiceId ?? typeof(TContract).Name;

            if (rpcProxy.FullMethodOverloading != null)
                m_fullMethodOverloading = rpcProxy.FullMethodOverloading.Value;

            // A timeout set on the RpcProxy takes precedence; otherwise the owner's SendTimeout is
            // copied once here and later changes on the owner are not seen.
            if (rpcProxy.SendTimeout != null)
                m_sendTimeout = rpcProxy.SendTimeout.Value;
            else
                m_sendTimeout = m_owner.SendTimeout;
        }

        public virtual TContract GetProxy(RpcConnection rpcConnection)
        {
            // An unlocked read serves the common case; the lock is taken only when the slot is
            // still empty.
            var proxy = (TContract)rpcConnection.m_proxies[m_serviceIndex];
            if (proxy == null)
            {
                lock (rpcConnection)
                {
                    // The slot is read again under the lock because another thread may have filled
                    // it between the first check and the lock, which would otherwise create a
                    // second proxy.
                    proxy = (TContract)rpcConnection.m_proxies[m_serviceIndex];
                    if (proxy == null)
                    {
                        proxy = CreateProxy(rpcConnection, m_sendTimeout);
                        // Keeps the proxy's construction writes from being reordered after its
                        // publication, so lock-free readers never see a half-built proxy.
                        Thread.MemoryBarrier();
                        rpcConnection.m_proxies[m_serviceIndex] = proxy;
                    }
                }
            }

            return proxy;
        }

        /// <summary>
        /// Creates a proxy for a contract type.
        /// </summary>
        /// <param name="rpcConnection">The RPC connection.</param>
        /// <param name="sendTimeout">The send timeout.</param>
        /// <returns>Proxy produced by the contract type.</returns>
        public virtual TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            return RpcTransparentProxy.Create<TContract>(rpcConnection, sendTimeout, m_serviceId, m_fullMethodOverloading);
        }

        public virtual TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading)
        {
            return RpcTransparentProxy.Create<TContract>(rpcConnection, sendTimeout, m_serviceId, fullMethodOverloading);
        }

        public virtual object GetDynamicProxy(RpcConnection rpcConnection)
        {
            // Dynamic slots follow all typed slots: with 3 factories, service index 1 uses slot 4.
            var proxyIndes = m_serviceIndex + m_owner.m_proxyFactories.Count;

            object proxy;
            try
            {
                proxy = rpcConnection.m_proxies[proxyIndes];
                if (proxy == null)
                {
                    lock (rpcConnection)
                    {
                        proxy = rpcConnection.m_proxies[proxyIndes];
                        if (proxy == null)
                        {
                            proxy = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                            Thread.MemoryBarrier();
                            rpcConnection.m_proxies[proxyIndes] = proxy;
                        }
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                // The array was too short. The length is checked again under the lock because
                // another thread may already have resized it.
                lock (rpcConnection)
                {
                    var length = rpcConnection.m_proxies.Length;
                    if (length <= proxyIndes)
                    {
                        // Doubles the array, for example from 4 to 8 slots, so that index 5 fits.
                        Array.Resize(ref rpcConnection.m_proxies, length * 2);
                        rpcConnection.m_proxies[proxyIndes] = proxy = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                    }
                    else
                    {
                        proxy = rpcConnection.m_proxies[proxyIndes];
                        if (proxy == null)
                        {
                            proxy = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                            Thread.MemoryBarrier();
                            rpcConnection.m_proxies[proxyIndes] = proxy;
                        }
                    }
                }
            }

            return proxy;
        }

        public virtual object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            // GetConvertProxy is passed in so the dynamic proxy can obtain the typed proxy on
            // demand.
            return new RpcDynamicProxy(typeof(TContract), rpcConnection, sendTimeout, m_serviceId, GetConvertProxy);
        }

        private object GetConvertProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            // This is the cached typed proxy for the connection, so the timeout written next
            // applies to that shared instance.
            var proxy = GetProxy(rpcConnection);

            ((IRpcProxy)proxy).SendTimeout = sendTimeout;

            return proxy;
        }
    }
}
