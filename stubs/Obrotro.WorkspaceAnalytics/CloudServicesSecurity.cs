// Stand-in for the service key handler of the cloud services runtime's API client
// (Obrotro.CloudServices.ServiceRuntime.ApiClient.Security), with which a service signs its calls to the cloud
// services; these machines cannot reach them. It signs the key's descriptor and time with the service's RSA
// private key. Only the members that the Monitor's data repository (082) calls are here.
namespace Obrotro.CloudServices.ServiceRuntime.ApiClient.Security
{
    using System;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    using Newtonsoft.Json;

    /// <summary>What a service key is for: the calling service and instance and the address it calls.</summary>
    public class CwsServiceKeyDescriptor
    {
        public string InstanceId { get; set; }

        public string ServiceName { get; set; }

        public string TargetUrl { get; set; }
    }

    public sealed class CwsServiceKeyHandler : IDisposable
    {
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

        /// <summary>The private key is an RSA key in .NET's XML form; one that cannot be read throws ArgumentException.</summary>
        public CwsServiceKeyHandler(string privateKey)
        {
            try
            {
                this.rsa.FromXmlString(privateKey);
            }
            catch (Exception e)
            {
                this.rsa.Dispose();
                throw new ArgumentException("The private key is no RSA key.", "privateKey", e);
            }
        }

        /// <summary>
        /// The key: the descriptor with the time of signing as JSON, in Base64, a dot, and its RSA-SHA256 signature
        /// in Base64.
        /// </summary>
        public string CreateKey(CwsServiceKeyDescriptor descriptor)
        {
            string body = JsonConvert.SerializeObject(new
            {
                descriptor.ServiceName,
                descriptor.InstanceId,
                descriptor.TargetUrl,
                Time = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
            });
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(this.rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
        }

        public void Dispose()
        {
            this.rsa.Dispose();
        }
    }
}
