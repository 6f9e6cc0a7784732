/*
 * Deserializes typed packets from a stream, or renders them as text.
 */
using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcDecoder
    {
        T Decode<T>(Stream stream);
        string ToText<T>(Stream stream);
    }
}
