/*
 * Callback that receives raw bytes as a stream, together with their RpcConnection.
 */
using System.IO;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcBytesReceiver
    {
        void BytesReceived(RpcConnection rpcConnection, Stream stream);
    }
}
