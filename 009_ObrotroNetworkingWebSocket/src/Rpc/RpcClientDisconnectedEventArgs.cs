using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Represents the arguments used for notification that a client conection has been closed.
	/// </summary>
	public class RpcClientDisconnectedEventArgs : RpcConnectionEventArgs
	{
		/// <summary>
		/// The exception is stored whatever the reason, so callers should check Reason before
		/// relying on it.
		/// </summary>
		internal RpcClientDisconnectedEventArgs(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
			: base(rpcConnection)
		{
			Reason = reason;
			ExceptionCaught = exceptionCaught;
			CloseStatusDescription = closeStatusDescription;
		}

		/// <summary>
		/// Gets the <see cref="DisconnectedReason"/> why this connection was closed.
		/// </summary>
		public DisconnectedReason Reason { get; }

		/// <summary>
		/// Gets a human-readable explanation for the state of the connection.
		/// </summary>
		public string CloseStatusDescription { get; }

		/// <summary>
		/// If the <see cref="Reason"/> is <see cref="DisconnectedReason.Faulted"/>, contains the <see cref="Exception"/>.
		/// </summary>
		public Exception ExceptionCaught { get; }
	}
}
