using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Represents the arguments used for notification that a server conection has been closed.
	/// </summary>
	public sealed class RpcServerDisconnectedEventArgs : RpcClientDisconnectedEventArgs
	{
		/// <summary>
		/// Adds nothing to the client form; it exists so that server handlers get their own
		/// argument type.
		/// </summary>
		internal RpcServerDisconnectedEventArgs(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
			: base(rpcConnection, reason, closeStatusDescription, exceptionCaught)
		{
		}
	}
}
