using System.IO;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Message 1, on the identity assertion service's in-session pipe: the virtual smart card agent asks for
    /// an in-session FAS handle for a certificate (or all of them) and the process that will use it; the
    /// reply carries the result, the FAS server's address and the handle.
    /// </summary>
    public class RequestSmartcardHandleMessage : NamedPipeMessage
    {
        public const string PipeName = "Obrotro_IdentityAssertion_InSession";

        public enum ErrorCode
        {
            Success,
            ServerNotFound,
            AccessDenied,
            ServerError,
            UserCredentialServiceNotFound
        }

        public RequestSmartcardHandleMessage() : base(1)
        {
        }

        public string CertificateThumbprint { get; set; }

        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public ErrorCode Result { get; set; }

        public string UcsAddress { get; set; }

        public string InSessionHandle { get; set; }

        protected override void ReadFields(BinaryReader reader)
        {
            CertificateThumbprint = ReadString(reader);
            ProcessId = reader.ReadInt32();
            ProcessName = ReadString(reader);
            Result = (ErrorCode)reader.ReadInt32();
            UcsAddress = ReadString(reader);
            InSessionHandle = ReadString(reader);
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            WriteString(writer, CertificateThumbprint);
            writer.Write(ProcessId);
            WriteString(writer, ProcessName);
            writer.Write((int)Result);
            WriteString(writer, UcsAddress);
            WriteString(writer, InSessionHandle);
        }
    }
}
