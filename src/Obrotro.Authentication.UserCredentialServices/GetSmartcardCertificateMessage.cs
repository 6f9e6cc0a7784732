/*
 * Defines pipe message type 3: a process secret and certificate bytes, read and written in the
 * same order by the NamedPipeMessage overrides.
 */
using System.IO;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Message 3: the reply carries the certificate (DER) of the client's session.
    /// </summary>
    public class GetSmartcardCertificateMessage : NamedPipeMessage
    {
        public GetSmartcardCertificateMessage() : base(3)
        {
        }

        public int ProcessSecret { get; set; }

        public byte[] Certificate { get; set; }

        /// <summary>
        /// The order must match WriteFields exactly, since the stream holds values only and no
        /// field names.
        /// </summary>
        protected override void ReadFields(BinaryReader reader)
        {
            ProcessSecret = reader.ReadInt32();
            Certificate = ReadBytes(reader);
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(ProcessSecret);
            WriteBytes(writer, Certificate);
        }
    }
}
