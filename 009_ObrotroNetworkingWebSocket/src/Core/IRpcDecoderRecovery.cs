/*
 * Extracts recoverable items from a stream as a sequence of RpcDecoderRecoveryItem values.
 */
using System.Collections.Generic;
using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcDecoderRecovery
    {
        IEnumerable<RpcDecoderRecoveryItem> Recover(Stream stream);
    }
}
