/*
 * Server-side service that is given the RpcService and the connection event arguments.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcServerService
    {
        void Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs);
    }
}
