namespace Obrotro_Authentication_HdxCredentialSelector_Sdk
{
    /// <summary>
    /// Picks the logon method of a remote session from its logon data and hands out its credentials.
    /// </summary>
    public interface IHdxCredentialSelector
    {
        void Initialize(string username, string domain, string credentialData, int credentialUsageScenario);

        void QueryLogonMethod(ref HdxLogonMethod methodsIn);

        void GetPasswordLogon(out string usernameOut, out string domainOut, out string passwordOut);

        void GetSmartcardLogon(out string username, out string domain, out string pin, out string cardName, out string readerName, out string containerName, out string cspName);

        void GetHdxCertificateLogonReference(out string hdxCertificateReferenceOut);

        void GetRawCredentialSerialization(out byte[] credentialGetSerializationResponse);
    }
}
