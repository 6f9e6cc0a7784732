/*
 * Wraps an RpcConnection with hub-level identity: owner, host id, request URI, connect sequence
 * and time, and a DynamicProperties bag. Most members forward to the wrapped connection. FromRpc
 * and Gateway map back through an RPC connection's Tag, so they yield a wrapper only when that Tag
 * holds one. Replacement data and the remote address are kept in Properties under keys starting
 * with '*', which ToString leaves out of its text. Both text builders take a thread-static
 * StringBuilder and release it before returning.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
	public sealed class RpcHubConnection
	{
		// THREAD SAFETY: Read-only
		internal readonly RpcConnection Connection;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RpcHubConnection(RpcHubClient owner, RpcConnection rpcConnection, string hostId, Uri requestUri, DynamicProperties properties, int connectSequence, DateTime connectTime)
		{
			Owner = owner;
			Connection = rpcConnection;
			HostId = hostId;
			RequestUri = requestUri;
			Properties = properties;
			// ConnectedAt is stamped here in UTC when the object is built, while ConnectTime is
			// passed in from the connect attempt.
			ConnectedAt = DateTime.UtcNow;
			ConnectSequence = connectSequence;
			ConnectTime = connectTime;
		}

		public RpcHubClient Owner { get; internal set; }
		public string HostId { get; internal set; }
		public Uri RequestUri { get; internal set; }
		public DateTime ConnectedAt { get; internal set; }

		public DynamicProperties Properties { get; internal set; }
		public int ConnectSequence { get; }
		public DateTime ConnectTime { get; }

		/// <summary>A caller-owned extra payload associated with this <see cref="RpcHubConnection"/> object.</summary>
		public object Tag { get; set; } = null;

		public bool IsClient
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Connection.IsClient; }
		}

		public bool IsGatewayClient
		{
			// True only when Properties holds '*GatewayClient' set to true; a missing key gives
			// false.
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Properties.GetValueOrDefault<bool>("*GatewayClient", false, true); }
		}

		public RpcHubConnection Gateway
		{
			// Null when there is no gateway, or when the gateway's Tag is not an RpcHubConnection.
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Connection.Gateway?.Tag as RpcHubConnection; }
		}

		public string ConnectionId
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Connection.ConnectionId; }
		}

		public bool IsVirtual
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return Connection.IsVirtual; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract GetChannel<TContract>() where TContract : class
		{
			return Connection.GetProxy<TContract>();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract GetChannel<TContract>(string serviceId) where TContract : class
		{
			return Connection.GetProxy<TContract>(serviceId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SendBytesOneWay(Action<Stream> fillInData)
		{
			Connection.SendBytesOneWay(fillInData);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Task SendBytesAsync(Action<Stream> fillInData)
		{
			return Connection.SendBytesAsync(fillInData);
		}

		public IEnumerable<OutstandingCall> EnumerateCalls()
		{
			return Connection.EnumerateCalls();
		}

		public int CancelCalls()
		{
			return Connection.CancelCalls();
		}

		public string ToShortString()
		{
			// Labels the connection by role. On the client side the suffix is GatewayClient,
			// VirtualClient when a gateway is set, or Client, and the server side mirrors this.
			// The gateway-client check comes first, so a gateway client that also has a Gateway
			// set is still labelled GatewayClient.
			StringBuilder stringBuilder = ThreadStaticStringBuilder.Acquire();
			stringBuilder.Append("Owner=\"");
			stringBuilder.Append(Owner.InstanceName);
			stringBuilder.Append("\", ");
			stringBuilder.Append("HostId=\"");
			stringBuilder.Append(HostId);
			stringBuilder.Append("\", ConnectionId=\"");
			stringBuilder.Append(ConnectionId);
			if (IsClient)
			{
				if (IsGatewayClient)
					stringBuilder.Append("\", GatewayClient");
				else if (Connection.Gateway != null)
				{
					stringBuilder.Append(", VirtualClient");
					// Checks Gateway again with a type test, so the gateway's host id is written
					// only when its Tag is a hub connection.
					if (Connection.Gateway?.Tag is RpcHubConnection gateway)
					{
						stringBuilder.Append(", Gateway=\"");
						stringBuilder.Append(gateway.HostId);
						stringBuilder.Append('"');
					}
				}
				else
					stringBuilder.Append("\", Client");
			}
			else
			{
				if (IsGatewayClient)
					stringBuilder.Append("\", GatewayServer");
				else if (Connection.Gateway != null)
				{
					stringBuilder.Append(", VirtualServer");
					if (Connection.Gateway?.Tag is RpcHubConnection gateway)
					{
						stringBuilder.Append(", Gateway=\"");
						stringBuilder.Append(gateway.HostId);
						stringBuilder.Append('"');
					}
				}
				else
					stringBuilder.Append("\", Server");
			}
			return ThreadStaticStringBuilder.ReleaseToString(stringBuilder);
		}

		/// <summary>
		/// Builds the same text as ToShortString with the request URI added, then appends the
		/// connect sequence, the connect time and the visible properties.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = ThreadStaticStringBuilder.Acquire();
			stringBuilder.Append("Owner=\"");
			stringBuilder.Append(Owner.InstanceName);
			stringBuilder.Append("\", ");
			stringBuilder.Append("HostId=\"");
			stringBuilder.Append(HostId);
			stringBuilder.Append("\", ConnectionId=\"");
			stringBuilder.Append(ConnectionId);
			stringBuilder.Append("\", Uri=\"");
			stringBuilder.Append(RequestUri);
			if (IsClient)
			{
				if (IsGatewayClient)
					stringBuilder.Append("\", GatewayClient");
				else if (Connection.Gateway != null)
				{
					stringBuilder.Append(", VirtualClient");
					if (Connection.Gateway?.Tag is RpcHubConnection gateway)
					{
						stringBuilder.Append(", Gateway=\"");
						stringBuilder.Append(gateway.HostId);
						stringBuilder.Append('"');
					}
				}
				else
					stringBuilder.Append("\", Client");
			}
			else
			{
				if (IsGatewayClient)
					stringBuilder.Append("\", GatewayServer");
				else if (Connection.Gateway != null)
				{
					stringBuilder.Append(", VirtualServer");
					if (Connection.Gateway?.Tag is RpcHubConnection gateway)
					{
						stringBuilder.Append(", Gateway=\"");
						stringBuilder.Append(gateway.HostId);
						stringBuilder.Append('"');
					}
				}
				else
					stringBuilder.Append("\", Server");
			}
			stringBuilder.Append(", ConnectSequence=");
			stringBuilder.Append(ConnectSequence.ToString(CultureInfo.InvariantCulture));
			stringBuilder.Append(", ConnectTime=");
			// The "R" format gives the RFC 1123 pattern, and the invariant culture keeps the
			// number and date text independent of the current thread's culture.
			stringBuilder.Append(ConnectTime.ToString("R", CultureInfo.InvariantCulture));
			if (Properties != null)
			{
				stringBuilder.Append(", ");
				// The key filter drops entries whose names start with '*', so the hub's own
				// bookkeeping entries stay out of the text.
				Properties.ToString(stringBuilder, (key) => key[0] != '*', ", ");
			}
			return ThreadStaticStringBuilder.ReleaseToString(stringBuilder);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static RpcHubConnection FromRpc(RpcConnection rpcConnection)
		{
			// Returns null for a null connection or for one whose Tag is not an RpcHubConnection.
			return rpcConnection == null ? null : rpcConnection.Tag as RpcHubConnection;
		}

		/// <summary>
		/// Creates Properties if it is missing, then writes the replacing connection id, the
		/// connections revision and the current UTC time under three '*' keys.
		/// </summary>
		internal void MarkAsReplaced(string connectionId, long connectionsRevision)
		{
			if (Properties == null)
				Properties = new DynamicProperties();
			Properties["*ReplacedBy"] = connectionId;
			Properties["*ConnectionsRevision"] = connectionsRevision;
			Properties["*ReplacedAt"] = DateTime.UtcNow;
		}

		/// <summary>
		/// Reads back what MarkAsReplaced wrote. If it never ran, the id comes back null, the
		/// revision 0 and TryGetReplacedAt false.
		/// </summary>
		internal string GetReplacedBy()
		{
			return Properties.GetValueOrDefault<string>("*ReplacedBy", null, true);
		}

		internal long GetConnectionsRevision()
		{
			return Properties.GetValueOrDefault<long>("*ConnectionsRevision", 0L, true);
		}

		internal bool TryGetReplacedAt(out DateTime value)
		{
			return Properties.TryGetValue<DateTime>("*ReplacedAt", out value, true);
		}

		/// <summary>
		/// Stored in Properties like the replacement data; the setter creates Properties when it is
		/// missing, but the getter does not.
		/// </summary>
		internal string RemoteEndPointAddress
		{
			get => Properties.GetValueOrDefault<string>("*RemoteEndPointAddress", null, true);
			set
			{
				if (Properties == null)
					Properties = new DynamicProperties();
				Properties["*RemoteEndPointAddress"] = value;
			}
		}
	}
}
