using System.Net.WebSockets;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Represents the arguments used for notification that a server connection has been established.
	/// </summary>
	public sealed class RpcServerConnectedEventArgs : RpcConnectionEventArgs
	{
		internal RpcServerConnectedEventArgs(RpcConnection rpcConnection)
			: base(rpcConnection)
		{
		}

		/// <summary>
		/// Copies the accept data and tag at construction, so a later change to the accept
		/// arguments is not seen here.
		/// </summary>
		internal RpcServerConnectedEventArgs(RpcConnection rpcConnection, RpcServerAcceptConnectionEventArgs rpcServerAcceptConnectionEventArgs, WebSocketContext webSocketContext)
			: base(rpcConnection)
		{
			// The context stays null when the connection comes from the single-argument
			// constructor.
			Context = webSocketContext;
			AcceptData = rpcServerAcceptConnectionEventArgs.AcceptData;
			AcceptTag = rpcServerAcceptConnectionEventArgs.AcceptTag;
		}

		/// <summary>
		/// Gets the <see cref="WebSocketContext"/> for the newly established connection.
		/// </summary>
		public WebSocketContext Context { get; }

		/// <summary>
		/// Gets the data provided by the application when accepting the incoming request.
		/// </summary>
		public object AcceptData { get; }

		/// <summary>
		/// Gets or sets the tag provided by the application to uniquely identify this request
		/// and corresponding connection.
		/// </summary>
		/// <remarks>
		/// May be used when sending messages to the connection.
		/// </remarks>
		public object AcceptTag { get; set; }
	}
}
