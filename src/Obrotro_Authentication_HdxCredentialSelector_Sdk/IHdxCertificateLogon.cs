namespace Obrotro_Authentication_HdxCredentialSelector_Sdk
{
    /// <summary>
    /// The certificate logon of a remote session: its logon certificate and the key operations on it.
    /// </summary>
    public interface IHdxCertificateLogon
    {
        void Initialize(string hdxCertificateReference);

        void GetLogonCertificate(out byte[] certificateOut);

        void PerformCertificateHash(byte[] hash, int hashAlgorithm, out byte[] signatureOut);

        void PerformCertificateDecrypt(byte[] encryptedData, int paddingType, int sessionKeyAlgorithm, out byte[] decryptedDataOut);
    }
}
