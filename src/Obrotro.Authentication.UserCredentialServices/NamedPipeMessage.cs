using System;
using System.IO;
using System.Text;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// A message on the agents' named pipes. On the wire: the message number and the length of the body
    /// (little-endian Int32 each), then the body: each field in turn, an Int32 as such, a string as its
    /// length in UTF-16 code units then the UTF-16LE text, a byte array as its length then the bytes
    /// (length -1 for null). A reply is the request's message with its reply fields filled in. A message of
    /// an unknown number is read as this class with its body skipped.
    /// </summary>
    public class NamedPipeMessage
    {
        public NamedPipeMessage(int messageNumber)
        {
            MessageNumber = messageNumber;
        }

        public int MessageNumber { get; private set; }

        public static NamedPipeMessage Deserialize(Stream stream)
        {
            var header = new BinaryReader(stream, Encoding.Unicode, true);
            int messageNumber = header.ReadInt32();
            int length = header.ReadInt32();
            byte[] body = header.ReadBytes(length);
            if (body.Length != length)
            {
                throw new EndOfStreamException("NamedPipeMessage: the message ends early");
            }

            NamedPipeMessage message;
            switch (messageNumber)
            {
                case 0: message = new NopMessage(); break;
                case 1: message = new RequestSmartcardHandleMessage(); break;
                case 2: message = new InitializeSmartcardSessionMessage(); break;
                case 3: message = new GetSmartcardCertificateMessage(); break;
                case 4: message = new PerformSmartcardSignMessage(); break;
                case 5: message = new PerformSmartcardDecryptMessage(); break;
                default: return new NamedPipeMessage(messageNumber);
            }
            using (var reader = new BinaryReader(new MemoryStream(body), Encoding.Unicode))
            {
                message.ReadFields(reader);
            }
            return message;
        }

        public void Serialize(Stream stream)
        {
            var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, Encoding.Unicode))
            {
                WriteFields(writer);
            }
            byte[] bytes = body.ToArray();
            var header = new BinaryWriter(stream, Encoding.Unicode, true);
            header.Write(MessageNumber);
            header.Write(bytes.Length);
            header.Write(bytes);
            header.Flush();
        }

        protected virtual void ReadFields(BinaryReader reader)
        {
        }

        protected virtual void WriteFields(BinaryWriter writer)
        {
        }

        protected static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        protected static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value == null ? -1 : value.Length);
            if (value != null)
            {
                writer.Write(Encoding.Unicode.GetBytes(value));
            }
        }

        protected static byte[] ReadBytes(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : reader.ReadBytes(length);
        }

        protected static void WriteBytes(BinaryWriter writer, byte[] value)
        {
            writer.Write(value == null ? -1 : value.Length);
            if (value != null)
            {
                writer.Write(value);
            }
        }
    }
}
