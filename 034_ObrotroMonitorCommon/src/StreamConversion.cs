namespace Obrotro.Monitor.Common
{
    using System.IO;
    using System.IO.Compression;
    using System.Text;

    /// <summary>
    /// Utility class for converting Compressed I/O to and from Streams
    /// </summary>
    public class StreamConversion
    {
        /// <summary>
        /// UTF-8 without a BOM; a BOM in the payload still decodes as a leading U+FEFF character.
        /// </summary>
        private static readonly Encoding Encoder = new UTF8Encoding(false);

        /// <summary>
        /// Converted gzip compressed data to its uncompressed string representation
        /// </summary>
        /// <param name="payload">compressed data</param>
        /// <returns>uncompressed string.</returns>
        public static string UnzipBytePayloadToString(byte[] payload)
        {
            var bytes = UnzipBytePayloadFromByte(payload);   // Unzip the payload
            
            // Decompress 
            if (bytes == null || bytes.Length == 0)
                return null;
            return Encoder.GetString(bytes);
        }
        
        /// <summary>
        /// Utility method to decompress GZip streams via chunks of 1024 bytes.
        /// </summary>
        /// <param name="data">Array of bitwise data on gzipped stream</param>
        /// <returns>Uncompressed bitwise data</returns>
        public static byte[] UnzipBytePayloadFromByte(byte[] data)
        {
            // Unzip the byte array passed.
            const int DecompressBufferSize = 1024;

            byte[] unzippedPayload = null;
            // Null or empty input gives null without touching GZipStream.
            if (data != null && data.Length > 0)
            {
                MemoryStream zippedInput = null;
                MemoryStream unzippedOutput = null;

                try
                {
                    zippedInput = new MemoryStream(data);
                    unzippedOutput = new MemoryStream();
                    using (var decompressionStream = new GZipStream(zippedInput, CompressionMode.Decompress))
                    {
                        // The GZipStream now owns the input stream and disposes it, so the finally
                        // block must not dispose it again.
                        zippedInput = null;
                        int bytesRead;
                        // The outer loop adds nothing: the inner loop already reads until Read
                        // returns zero.
                        do
                        {
                            var buffer = new byte[DecompressBufferSize];
                            while ((bytesRead = decompressionStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                unzippedOutput.Write(buffer, 0, bytesRead);
                            }
                        }
                        while (bytesRead != 0);
                    }

                    unzippedPayload = unzippedOutput.ToArray();
                    unzippedOutput.Dispose();
                    unzippedOutput = null;
                }
                catch
                {
                    unzippedPayload = null;
                }
                finally
                {
                    if (zippedInput != null)
                    {
                        zippedInput.Dispose();
                    }
                    if (unzippedOutput != null)
                    {
                        unzippedOutput.Dispose();
                    }
                }
            }
            return unzippedPayload;
        }
    }
}
