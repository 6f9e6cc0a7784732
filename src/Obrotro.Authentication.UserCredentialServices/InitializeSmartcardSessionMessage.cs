using System.IO;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Message 2: the client names a certificate by thumbprint; the reply carries the secret that its later
    /// messages present.
    /// </summary>
    public class InitializeSmartcardSessionMessage : NamedPipeMessage
    {
        public InitializeSmartcardSessionMessage() : base(2)
        {
        }

        public string CertificateThumbprint { get; set; }

        public int ProcessSecret { get; set; }

        protected override void ReadFields(BinaryReader reader)
        {
            CertificateThumbprint = ReadString(reader);
            ProcessSecret = reader.ReadInt32();
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            WriteString(writer, CertificateThumbprint);
            writer.Write(ProcessSecret);
        }
    }
}
