using System.ServiceModel;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// The FAS service that turns a logon cookie into the user's credentials, and a session's cookie into
    /// in-session virtual smart card handles.
    /// </summary>
    [ServiceContract]
    public interface IConvertCredentials
    {
        [OperationContract]
        int GetConvertCredentialsVersionNumber(int clientVersion);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        AvailableCredentials CheckAvailableCredentials(string cookie, out string username, out string usernameSid);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        void ObtainDomainPassword(string cookie, ref string username, ref string domain, ref string password);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        void ObtainLogonCertificate(string cookie, out string certificateCookie);

        [OperationContract]
        [FaultContract(typeof(FederatedAuthenticationServerFault))]
        void ObtainVirtualSmartcardAccess(string cookie, string processName, out string inSessionHandle);
    }
}
