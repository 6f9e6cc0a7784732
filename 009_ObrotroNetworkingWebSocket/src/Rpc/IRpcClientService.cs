/*
 * Client-side service that is given the RpcService and the connection event arguments.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcClientService
    {
        void Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs);
    }
}
