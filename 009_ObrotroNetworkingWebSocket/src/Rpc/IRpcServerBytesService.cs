/*
 * Server-side bytes service that is given connection event arguments.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcServerBytesService
    {
        void Connected(RpcServerConnectedEventArgs eventArgs);
    }
}
