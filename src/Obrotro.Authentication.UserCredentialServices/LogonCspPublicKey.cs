using System.Runtime.Serialization;

namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// The logon certificate (DER) of a cookie.
    /// </summary>
    [DataContract]
    public class LogonCspPublicKey
    {
        [DataMember]
        public byte[] X509Certificate { get; set; }
    }
}
