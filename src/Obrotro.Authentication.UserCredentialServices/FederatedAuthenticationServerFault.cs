using System.Runtime.Serialization;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// The fault detail of a refused FAS call.
    /// </summary>
    [DataContract]
    public class FederatedAuthenticationServerFault
    {
        [DataMember]
        public BusinessError Reason { get; set; }
    }
}
