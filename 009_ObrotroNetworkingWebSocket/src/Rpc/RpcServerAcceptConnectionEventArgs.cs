using System.Net;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A WebSocket request that an <see cref="RpcServer"/> is about to accept: handlers may reject it, or give the
    /// data that the server sends to the client in its connect reply.
    /// </summary>
    public class RpcServerAcceptConnectionEventArgs : AcceptConnectionEventArgs
    {
        internal RpcServerAcceptConnectionEventArgs(HttpListenerContext httpListenerContext) : base(httpListenerContext)
        {
        }

        /// <summary>The id that the connection is to have; may be <b>null</b>.</summary>
        public string ConnectionId { get; set; }

        /// <summary>Sent to the client with the connect reply; may be <b>null</b>.</summary>
        public object AcceptData { get; set; }

        /// <summary>Gives the data that the connect reply carries to the client.</summary>
        public void Accept(object acceptData)
        {
            AcceptData = acceptData;
        }
    }
}
