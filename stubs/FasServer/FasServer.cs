// Stand-in for the FAS (user credential) server, a sign-in service that can't be had here. It serves the WCF
// contracts of the project's client code (IConvertCredentials, ILogonCsp, IVirtualSmartcard) over HTTP at
// FederatedAuthenticationServer.ServiceUri(address, ...), for one user. At start it makes its own RSA key and
// a self-signed test certificate for the user (trusted by nothing), and signs and decrypts with that key.
// Logon cookies are the ones it hands out (IssueCookie, ObtainLogonCertificate); in-session handles the ones
// ObtainVirtualSmartcardAccess hands out. An unknown cookie or handle is refused with the UnknownHandle
// fault; it keeps no password.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using Obrotro.Authentication.UserCredentialServices;

namespace FasServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FasServer : IConvertCredentials, ILogonCsp, IVirtualSmartcard, IDisposable
    {
        private const int CRYPT_OAEP = 0x40;

        private readonly string _address;
        private readonly string _userName;
        private readonly string _userSid;
        private readonly RSA _key = new RSACryptoServiceProvider(2048);
        private readonly ConcurrentDictionary<string, bool> _cookies = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _handles = new ConcurrentDictionary<string, bool>();
        private ServiceHost _host;

        public FasServer(string address, string userName)
        {
            _address = address;
            _userName = userName;
            _userSid = new WindowsIdentity(userName).User.Value;
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = NewSecret(16),
                IssuerName = "CN=" + userName,
                SubjectName = "CN=" + userName,
                NotBefore = DateTime.UtcNow.AddMinutes(-5),
                NotAfter = DateTime.UtcNow.AddDays(1),
                SubjectPublicKey = _key,
                Hash = "SHA256"
            };
            Certificate = new X509Certificate2(builder.Sign(_key));
        }

        public X509Certificate2 Certificate { get; private set; }

        public void Start()
        {
            _host = new ServiceHost(this);
            _host.AddServiceEndpoint(typeof(IConvertCredentials), new BasicHttpBinding(), FederatedAuthenticationServer.ServiceUri(_address, "ConvertCredentials"));
            _host.AddServiceEndpoint(typeof(ILogonCsp), new BasicHttpBinding(), FederatedAuthenticationServer.ServiceUri(_address, "LogonCsp"));
            _host.AddServiceEndpoint(typeof(IVirtualSmartcard), new BasicHttpBinding(), FederatedAuthenticationServer.ServiceUri(_address, "VirtualSmartcard"));
            _host.Open();
        }

        public void Dispose()
        {
            _host?.Close();
            _key.Dispose();
        }

        /// <summary>
        /// A new logon cookie of the user (what the server hands out for a StoreFront logon).
        /// </summary>
        public string IssueCookie()
        {
            string cookie = Convert.ToBase64String(NewSecret(24));
            _cookies[cookie] = true;
            return cookie;
        }

        public int GetConvertCredentialsVersionNumber(int clientVersion)
        {
            return 1;
        }

        public AvailableCredentials CheckAvailableCredentials(string cookie, out string username, out string usernameSid)
        {
            Check(_cookies, cookie);
            username = _userName;
            usernameSid = _userSid;
            return new AvailableCredentials { IsCertificateAvailable = true, IsPasswordAvailable = false, IsVirtualSmartcardAvailable = true };
        }

        public void ObtainDomainPassword(string cookie, ref string username, ref string domain, ref string password)
        {
            Check(_cookies, cookie);
            throw Fault(BusinessError.AccessDenied);
        }

        public void ObtainLogonCertificate(string cookie, out string certificateCookie)
        {
            Check(_cookies, cookie);
            certificateCookie = IssueCookie();
        }

        public void ObtainVirtualSmartcardAccess(string cookie, string processName, out string inSessionHandle)
        {
            Check(_cookies, cookie);
            inSessionHandle = Convert.ToBase64String(NewSecret(24));
            _handles[inSessionHandle] = true;
        }

        public LogonCspPublicKey GetPublicKey(string cookie, string containerName, int keySpec)
        {
            Check(_cookies, cookie);
            return new LogonCspPublicKey { X509Certificate = Certificate.RawData };
        }

        public byte[] SignHash(string cookie, string containerName, int keySpec, int hashAlgorithm, byte[] hash)
        {
            Check(_cookies, cookie);
            return Sign(hashAlgorithm, hash);
        }

        public byte[] DecryptData(string cookie, string containerName, int keySpec, int sessionKeyAlgorithm, int paddingType, byte[] encryptedData)
        {
            Check(_cookies, cookie);
            return Decrypt(paddingType, encryptedData);
        }

        public int GetVirtualSmartcardVersionNumber(int clientVersion)
        {
            return 1;
        }

        public byte[][] VirtualSmartcardGetCertificates(string inSessionHandle)
        {
            Check(_handles, inSessionHandle);
            return new[] { Certificate.RawData };
        }

        public byte[] VirtualSmartcardSignHash(string inSessionHandle, string thumbprint, int keySpec, int hashAlgorithm, byte[] hash)
        {
            CheckCertificate(inSessionHandle, thumbprint);
            return Sign(hashAlgorithm, hash);
        }

        public byte[] VirtualSmartcardDecryptData(string inSessionHandle, string thumbprint, int keySpec, int sessionKeyAlgorithm, int paddingType, byte[] encryptedData)
        {
            CheckCertificate(inSessionHandle, thumbprint);
            return Decrypt(paddingType, encryptedData);
        }

        private void CheckCertificate(string inSessionHandle, string thumbprint)
        {
            Check(_handles, inSessionHandle);
            if (!string.Equals(thumbprint, Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                throw Fault(BusinessError.AccessDenied);
            }
        }

        /// <summary>
        /// PKCS #1 v1.5 signature of a hash whose algorithm is given by its CryptoAPI ALG_ID.
        /// </summary>
        private byte[] Sign(int hashAlgorithm, byte[] hash)
        {
            HashAlgorithmName name;
            switch (hashAlgorithm)
            {
                case 0x8003: name = HashAlgorithmName.MD5; break;
                case 0x8004: name = HashAlgorithmName.SHA1; break;
                case 0x800c: name = HashAlgorithmName.SHA256; break;
                case 0x800d: name = HashAlgorithmName.SHA384; break;
                case 0x800e: name = HashAlgorithmName.SHA512; break;
                default: throw Fault(BusinessError.NotSet);
            }
            return _key.SignHash(hash, name, RSASignaturePadding.Pkcs1);
        }

        private byte[] Decrypt(int paddingType, byte[] encryptedData)
        {
            return _key.Decrypt(encryptedData, paddingType == CRYPT_OAEP ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1);
        }

        private static void Check(ConcurrentDictionary<string, bool> known, string value)
        {
            if (value == null || !known.ContainsKey(value))
            {
                throw Fault(BusinessError.UnknownHandle);
            }
        }

        private static FaultException<FederatedAuthenticationServerFault> Fault(BusinessError reason)
        {
            return new FaultException<FederatedAuthenticationServerFault>(new FederatedAuthenticationServerFault { Reason = reason }, reason.ToString());
        }

        private static byte[] NewSecret(int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            bytes[0] &= 0x7f;
            return bytes;
        }
    }
}
