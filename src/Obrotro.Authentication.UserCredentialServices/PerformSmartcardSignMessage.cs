/*
 * Defines pipe message type 4, one class for both request and reply. A reply therefore carries
 * ProcessSecret, the hash and its type along with SignedData.
 */
using System.IO;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Message 4: a hash and its algorithm id (ALG_ID) to sign; the reply carries the signature.
    /// </summary>
    public class PerformSmartcardSignMessage : NamedPipeMessage
    {
        public PerformSmartcardSignMessage() : base(4)
        {
        }

        public int ProcessSecret { get; set; }

        public byte[] HashToSign { get; set; }

        public int HashType { get; set; }

        public byte[] SignedData { get; set; }

        /// <summary>
        /// The order int, bytes, int, bytes must mirror WriteFields, or every later field is
        /// misread.
        /// </summary>
        protected override void ReadFields(BinaryReader reader)
        {
            ProcessSecret = reader.ReadInt32();
            HashToSign = ReadBytes(reader);
            HashType = reader.ReadInt32();
            SignedData = ReadBytes(reader);
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(ProcessSecret);
            WriteBytes(writer, HashToSign);
            writer.Write(HashType);
            WriteBytes(writer, SignedData);
        }
    }
}
