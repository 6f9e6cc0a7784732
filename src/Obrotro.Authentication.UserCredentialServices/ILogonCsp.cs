using System.ServiceModel;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// The FAS service behind a certificate logon: the logon certificate of a cookie, and signing and
    /// decrypting with its key.
    /// </summary>
    [ServiceContract]
    public interface ILogonCsp
    {
        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        LogonCspPublicKey GetPublicKey(string cookie, string containerName, int keySpec);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        byte[] SignHash(string cookie, string containerName, int keySpec, int hashAlgorithm, byte[] hash);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        byte[] DecryptData(string cookie, string containerName, int keySpec, int sessionKeyAlgorithm, int paddingType, byte[] encryptedData);
    }
}
