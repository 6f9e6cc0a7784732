/*
 * Defines pipe message type 5, one class for both request and reply. The caller fills
 * ProcessSecret, EncryptedData, PaddingType and KeyAlgorithm, and the reply adds DecryptedBlock.
 * Every field is always serialized, including ones unused in that direction.
 */
using System.IO;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Message 5: data encrypted to the certificate's key; the reply carries the decrypted block.
    /// </summary>
    public class PerformSmartcardDecryptMessage : NamedPipeMessage
    {
        public PerformSmartcardDecryptMessage() : base(5)
        {
        }

        public int ProcessSecret { get; set; }

        public byte[] EncryptedData { get; set; }

        public int PaddingType { get; set; }

        public int KeyAlgorithm { get; set; }

        public byte[] DecryptedBlock { get; set; }

        /// <summary>
        /// Reads in exactly the order WriteFields writes: int, bytes, int, int, bytes; any change
        /// must be made to both methods.
        /// </summary>
        protected override void ReadFields(BinaryReader reader)
        {
            ProcessSecret = reader.ReadInt32();
            EncryptedData = ReadBytes(reader);
            PaddingType = reader.ReadInt32();
            KeyAlgorithm = reader.ReadInt32();
            DecryptedBlock = ReadBytes(reader);
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(ProcessSecret);
            WriteBytes(writer, EncryptedData);
            writer.Write(PaddingType);
            writer.Write(KeyAlgorithm);
            WriteBytes(writer, DecryptedBlock);
        }
    }
}
