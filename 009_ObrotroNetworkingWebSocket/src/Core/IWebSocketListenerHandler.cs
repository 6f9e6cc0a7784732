/*
 * Server-side hooks for the WebSocket listener: create the HttpListener, process the accept event
 * arguments, then handle a new connection given those same arguments together with its
 * WebSocketContext.
 */
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    internal interface IWebSocketListenerHandler
    {
        HttpListener CreateHttpListener();
        Task ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs);
        Task HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs, WebSocketContext webSocketContext);
    }
}
