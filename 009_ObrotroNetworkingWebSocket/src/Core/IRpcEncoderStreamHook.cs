using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Lets a caller wrap the streams the encoders write to and read from.
    /// </summary>
    public interface IRpcEncoderStreamHook
    {
        /// <remarks>The returned stream must be non-disposing.</remarks>
        Stream InsertWriterStream(Stream stream);

        /// <remarks>The returned stream must be non-disposing.</remarks>
        Stream InsertReaderStream(Stream stream);
    }
}
