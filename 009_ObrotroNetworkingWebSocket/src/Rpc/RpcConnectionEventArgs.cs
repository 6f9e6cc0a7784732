using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Represents the arguments used for notification that a connection has been established.
	/// </summary>
	public class RpcConnectionEventArgs : EventArgs
	{
		/// <summary>
		/// Internal so that only the library raises these events; the connection is stored as
		/// given, with no null check.
		/// </summary>
		internal RpcConnectionEventArgs(RpcConnection rpcConnection)
		{
			Connection = rpcConnection;
		}

		/// <summary>
		/// Gets the newly established connection.
		/// </summary>
		public RpcConnection Connection { get; }
	}
}
