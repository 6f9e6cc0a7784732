/*
 * Declares the data contracts for hub messages: accept data, connection-check requests and replies
 * with a revisioned server list, server-list refresh, incremental add/remove updates of virtual
 * connections, and failure notices naming a connection. All types share one contract namespace,
 * and their members are serialized in their declared Order. Members marked EmitDefaultValue false
 * are left out of the message when null, zero or TimeSpan.Zero, so a receiver reading them gets
 * the type's default back. IsRequired true makes deserialization fail when that member is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class Properties
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public Dictionary<string, object> Dictionary { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcHubAcceptData : DataContract
	{
		[DataMember(Order = 1, IsRequired = true)]
		public string Version { get; internal set; }
		[DataMember(Order = 2, IsRequired = false)]
		public string HostId { get; set; }
		[DataMember(Order = 3, EmitDefaultValue = false)]
		public Dictionary<string, object> ConnectionProperties { get; set; }
		[DataMember(Order = 4, EmitDefaultValue = false)]
		public Dictionary<string, object> Properties { get; set; }
		[DataMember(Order = 5, EmitDefaultValue = false)]
		public object AppData { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcHubCheckConnectionRequest : DataContract
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public TimeSpan NextCallIn { get; set; }
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public Int64 ServersListRevisionNumber { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcHubCheckConnectionReply : DataContract
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public RpcHubCheckConnectionStatus Status { get; set; }
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public Dictionary<string, Uri> ServersList { get; set; }
		[DataMember(Order = 3, EmitDefaultValue = false)]
		public Int64 ServersListRevisionNumber { get; set; }
		[DataMember(Order = 4, EmitDefaultValue = false)]
		public int ConnectedClients { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcHubRefreshServersListRequest : DataContract
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public Int64 NewRevisionNumber { get; set; }
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public TimeSpan Delay { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcHubRefreshServersListReply : DataContract
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public Int64 CurrentRevisionNumber { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	sealed class RpcInterGatewayVirtualConnectionInfo : DataContract
	{
		/// <summary>
		/// Sets all four required members at once.
		/// </summary>
		public RpcInterGatewayVirtualConnectionInfo(string hostId, string connectionId, int connectSequence, DateTime connectTime)
		{
			this.HostId = hostId;
			this.ConnectionId = connectionId;
			this.ConnectSequence = connectSequence;
			this.ConnectTime = connectTime;
		}

		[DataMember(Order = 1, IsRequired = true)]
		public string HostId { get; set; }
		[DataMember(Order = 2, IsRequired = true)]
		public string ConnectionId { get; set; }
		[DataMember(Order = 3, IsRequired = true)]
		public int ConnectSequence { get; set; }
		[DataMember(Order = 4, IsRequired = true)]
		public DateTime ConnectTime { get; set; }

		/// <summary>
		/// Produces text such as HostId="h1", ConnectionId="c7"; ConnectSequence and ConnectTime
		/// are left out.
		/// </summary>
		public override string ToString()
		{
			return ThreadStaticStringBuilder.Acquire("HostId=\"").
				Append(this.HostId).
				Append("\", ConnectionId=\"").Append(this.ConnectionId).
				Append("\"").
				ReleaseToString();
		}
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	abstract class RpcHubGatewayUpdateConnectionsRequest : DataContract
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public string SourceName { get; set; }
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public string SourceRole { get; set; }
		[DataMember(Order = 3, EmitDefaultValue = false)]
		public long Revision { get; set; }
		/// <summary>
		/// Added and Removed carry connection info records; an empty sequence is still written,
		/// only a null one is omitted.
		/// </summary>
		[DataMember(Order = 4, EmitDefaultValue = false)]
		public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Added { get; set; }
		[DataMember(Order = 5, EmitDefaultValue = false)]
		public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Removed { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcInterGatewayUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
	{
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	sealed class RpcGatewayDispatchFailedRequest : DataContract
	{
		/// <summary>
		/// Identifies the connection concerned; a null id is left out of the message.
		/// </summary>
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public string ConnectionId { get; set; }
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	class RpcGatewayClientUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
	{
	}
	[DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
	sealed class RpcGatewayForwardFailedRequest : DataContract
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public string ConnectionId { get; set; }
	}
}
