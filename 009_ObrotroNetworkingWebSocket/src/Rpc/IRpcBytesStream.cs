/*
 * Handle for one byte stream on an RpcConnection, identified by a byte Id. Its Task completes
 * through the TrySet methods with a result, a cancellation or exceptions, and it carries a
 * settable Name and Tag.
 */
using Obrotro.Networking.WebSocket.Core;

using System.IO;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcBytesStream
    {
        RpcConnection Connection { get; }
        byte Id { get; }
        Stream Stream { get; }
        Task Task { get; }

        bool TrySetResult(object result = null);
        bool TrySetCanceled();
        bool TrySetException(params System.Exception[] exceptions);

        string Name { get; set; }
        object Tag { get; set; }
    }
}
