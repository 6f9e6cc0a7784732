/*
 * Sends and receives UTF-16 strings over one stream. Each message is framed as a single byte
 * giving the width of a length field, then that field holding the payload's byte count in platform
 * byte order, then the payload itself. WriteString always uses a four-byte Int32 field and flushes
 * each message, while ReadString accepts a field of two or more bytes.
 */
using System.IO;
using System.Text;

namespace Obrotro.PZ.PowerShellManager
{
    public class StreamString
    {
        private readonly Stream _ioStream;
        private readonly UnicodeEncoding _streamEncoding;

        public StreamString(Stream ioStream)
        {
            _ioStream = ioStream;
            _streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = _ioStream.ReadByte();
            if (len < 0)
                throw new EndOfStreamException();
            // A field narrower than an Int16 cannot hold a length, so widths 0 and 1 are rejected.
            // Widths above four bytes are read in full, but only their first four bytes are used.
            if (len < sizeof(short))
                throw new InvalidDataException("Invalid length prefix.");
            byte[] inBuffer1 = new byte[len];
            ReadFully(inBuffer1, len);

            // A field of four or more bytes, such as the one WriteString sends, holds an Int32
            // length in its first four bytes; a shorter field holds an Int16 length.
            int readlen = len >= sizeof(int)
                ? System.BitConverter.ToInt32(inBuffer1, 0)
                : System.BitConverter.ToInt16(inBuffer1, 0);
            if (readlen < 0)
                throw new InvalidDataException("Invalid message length.");
            byte[] inBuffer = new byte[readlen];
            ReadFully(inBuffer, readlen);
            
            return _streamEncoding.GetString(inBuffer);
        }

        private void ReadFully(byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading; a
                // return of zero before count is reached means the stream ended mid-message.
                int read = _ioStream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
        }

        public int WriteString(string value)
        {
            byte[] outBuffer = _streamEncoding.GetBytes(value);
            byte[] packetLen = System.BitConverter.GetBytes(outBuffer.Length);

            _ioStream.WriteByte((byte)packetLen.Length);
            _ioStream.Write(packetLen, 0, packetLen.Length);

            _ioStream.Write(outBuffer, 0, outBuffer.Length);
            _ioStream.Flush();
            return outBuffer.Length + 2;
        }
    }
}
