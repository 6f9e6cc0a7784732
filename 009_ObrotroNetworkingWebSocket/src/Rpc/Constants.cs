/*
 * Holds a fixed namespace string and cached reflection handles for the non-public instance send
 * methods of RpcConnection, so later code can reuse them instead of looking them up again on each
 * use.
 */
using System.Reflection;

namespace Obrotro.Networking.WebSocket.Rpc
{
	internal static class Constants
	{
		public const string Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket";

		/// <summary>
		/// Each lookup yields null if RpcConnection declares no non-public instance method with
		/// that exact name.
		/// </summary>
		public static readonly MethodInfo SendMethodInfo = typeof(RpcConnection).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);
		public static readonly MethodInfo SendAsyncMethodInfo = typeof(RpcConnection).GetMethod("SendAsync", BindingFlags.Instance | BindingFlags.NonPublic);
		public static readonly MethodInfo BeginSendMethodInfo = typeof(RpcConnection).GetMethod("BeginSend", BindingFlags.Instance | BindingFlags.NonPublic);
		public static readonly MethodInfo SendOneWayMethodInfo = typeof(RpcConnection).GetMethod("SendOneWay", BindingFlags.Instance | BindingFlags.NonPublic);
	}
}
