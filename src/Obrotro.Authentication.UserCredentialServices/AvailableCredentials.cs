using System.Runtime.Serialization;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// What the FAS server holds for a cookie's user.
    /// </summary>
    [DataContract]
    public class AvailableCredentials
    {
        [DataMember]
        public bool IsCertificateAvailable { get; set; }

        [DataMember]
        public bool IsPasswordAvailable { get; set; }

        [DataMember]
        public bool IsVirtualSmartcardAvailable { get; set; }
    }
}
