using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Represents the arguments used for notification that a client connection has been established.
	/// </summary>
	public sealed class RpcClientConnectedEventArgs : RpcConnectionEventArgs
	{
		internal RpcClientConnectedEventArgs(RpcConnection rpcConnection)
			: base(rpcConnection)
		{
		}

		/// <summary>
		/// Snapshots every field of the accepted-connection arguments; with the single-argument
		/// constructor all of them keep their defaults.
		/// </summary>
		internal RpcClientConnectedEventArgs(RpcConnection rpcConnection, RpcClientConnectionAcceptedEventArgs rpcConnectionAcceptedEventArgs)
			: base(rpcConnection)
		{
			RequestUri = rpcConnectionAcceptedEventArgs.RequestUri;
			ConnectOptions = rpcConnectionAcceptedEventArgs.ConnectOptions;
			ConnectTag = rpcConnectionAcceptedEventArgs.ConnectTag;
			AcceptData = rpcConnectionAcceptedEventArgs.AcceptData;
			AcceptTag = rpcConnectionAcceptedEventArgs.AcceptTag;
			// This is the token of the original connection attempt, not one that governs the
			// connection's lifetime.
			CancellationToken = rpcConnectionAcceptedEventArgs.CancellationToken;
		}

		/// <summary>
		/// Gets the <see cref="Uri"/> that corresponds to the service to which the connection was made.
		/// </summary>
		public Uri RequestUri { get; }

		/// <summary>
		/// Gets the set of options that were used when connecting.
		/// </summary>
		public ConnectOptions ConnectOptions { get; }

		/// <summary>
		/// Gets the data provided by the application when requesting the connection.
		/// </summary>
		public object ConnectTag { get; }

		/// <summary>
		/// Gets the data provided by the application when accepting the connection request.
		/// </summary>
		public object AcceptData { get; }

		/// <summary>
		/// Gets the tag provided by the application to uniquely identify this request
		/// and corresponding connection.
		/// </summary>
		/// <remarks>
		/// May be used when sending messages to the connection.
		/// </remarks>
		public object AcceptTag { get; }

		/// <summary>
		/// Gets the <see cref="System.Threading.CancellationToken"/> that corresponds to the underlying client connection attempt.
		/// </summary>
		public System.Threading.CancellationToken CancellationToken { get; }
	}
}
