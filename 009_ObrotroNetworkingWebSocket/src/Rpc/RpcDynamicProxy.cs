/*
 * Turns late-bound calls on a dynamic object into sends over one RpcConnection, using invoker
 * delegates fetched from a cache for the connection's owner and service id. A call made through
 * dynamic runs the matching invoker with the current send timeout. Converting the object to the
 * contract type, or to a type it can be assigned to, returns a typed proxy that is built once and
 * then reused.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
	internal class RpcDynamicProxy : DynamicObject, IRpcProxy
	{
		private readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers;

		private readonly Type m_contractType;

		protected RpcConnection m_connection;

		protected readonly string m_serviceId;

		private TimeSpan m_sendTimeout;

		private readonly Func<RpcConnection, TimeSpan, object> m_getConvertProxy;

		private object m_convertProxy;

		public RpcDynamicProxy(Type contractType, RpcConnection sender, TimeSpan sendTimeout, string serviceId, Func<RpcConnection, TimeSpan, object> getConvertProxy)
			: base()
		{
			m_contractType = contractType;
			m_connection = sender;
			m_sendTimeout = sendTimeout;
			// A null service id falls back to the contract type's short name.
			m_serviceId = serviceId ?? m_contractType.Name;

			m_getConvertProxy = getConvertProxy;

			ProxyInvokersCache.Instance.GetOrCreateProxyInvokersDlr(m_connection.Owner, contractType, m_serviceId, out m_invokers);
		}

		#region IRpcProxy Members

		RpcConnection IRpcProxy.Connection
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_connection;
			}
		}

		string IRpcProxy.ServiceId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_serviceId;
			}
		}

		TimeSpan IRpcProxy.SendTimeout
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_sendTimeout;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				m_sendTimeout = value;
			}
		}
		#endregion

		public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
		{
			Func<RpcConnection, TimeSpan, object[], object> invoker;
			// An unmatched key returns false, so the runtime binder raises its usual
			// missing-member error.
			if (m_invokers.TryGetValue(MethodKeyHelper.GetMethodKeyDlr(binder), out invoker))
			{
				result = invoker(m_connection, m_sendTimeout, args);
				return true;
			}
			result = null;
			return false;
		}

		public override bool TryConvert(ConvertBinder binder, out object result)
		{
			if (binder.Type.IsAssignableFrom(m_contractType))
			{
				result = m_convertProxy;
				if (result == null)
				{
					// Double-checked creation: the lock is taken only when no proxy exists yet,
					// and the delegate object itself serves as the lock.
					lock (m_getConvertProxy)
					{
						if (m_convertProxy == null)
						{
							// The typed proxy receives the send timeout as it stands at the first
							// conversion.
							var convertProxy = m_getConvertProxy(m_connection, m_sendTimeout);
							// The barrier orders the proxy's construction before it is published,
							// because other threads read the field without taking the lock.
							Thread.MemoryBarrier();
							m_convertProxy = convertProxy;
						}
					}
					result = m_convertProxy;
				}
				return true;
			}
			return base.TryConvert(binder, out result);
		}

		public override string ToString()
		{
			return String.Format(System.Globalization.CultureInfo.InvariantCulture, "RpcDynamicProxy [Contract={0}, ServiceId={1}, SendTimeout={2}, ConnectionId={3}]", m_contractType, m_serviceId, m_sendTimeout, m_connection.ConnectionId);
		}
	}
}
