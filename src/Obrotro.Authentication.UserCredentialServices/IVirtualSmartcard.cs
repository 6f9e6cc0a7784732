using System.ServiceModel;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// The FAS service behind the in-session virtual smart card: the user's certificates, and signing and
    /// decrypting with their keys, for the holder of an in-session handle.
    /// </summary>
    [ServiceContract]
    public interface IVirtualSmartcard
    {
        [OperationContract]
        int GetVirtualSmartcardVersionNumber(int clientVersion);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        byte[][] VirtualSmartcardGetCertificates(string inSessionHandle);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        byte[] VirtualSmartcardSignHash(string inSessionHandle, string thumbprint, int keySpec, int hashAlgorithm, byte[] hash);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        byte[] VirtualSmartcardDecryptData(string inSessionHandle, string thumbprint, int keySpec, int sessionKeyAlgorithm, int paddingType, byte[] encryptedData);
    }
}
