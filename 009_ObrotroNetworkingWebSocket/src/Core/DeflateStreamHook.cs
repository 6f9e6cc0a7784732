using System.IO;
using System.IO.Compression;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>Compresses what the encoders write, and decompresses what the decoders read, with Deflate.</summary>
    public sealed class DeflateStreamHook : IRpcEncoderStreamHook
    {
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Optimal;

        public Stream InsertWriterStream(Stream stream)
        {
            return new DeflateStream(stream, CompressionLevel, true);
        }

        public Stream InsertReaderStream(Stream stream)
        {
            return new DeflateStream(stream, CompressionMode.Decompress, true);
        }
    }
}
