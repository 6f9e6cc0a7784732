/*
 * Client-side bytes service that is given connection event arguments.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcClientBytesService
    {
        void Connected(RpcClientConnectedEventArgs eventArgs);
    }
}
