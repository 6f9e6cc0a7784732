/*
 * Serializes typed packets into a stream, or renders one as text.
 */
using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcEncoder
    {
        void Encode<T>(Stream stream, T packet);
        string ToText<T>(T packet);
    }
}
