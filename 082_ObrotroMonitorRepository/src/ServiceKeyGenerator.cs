using System;
using System.Configuration;
using System.Security;
using Obrotro.CloudServices.ServiceRuntime.ApiClient.Security;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Unity;
using Unity.Injection;
using Unity.Resolution;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Generates CWS Service Key.
    /// </summary>
    public class ServiceKeyGenerator : IServiceKeyGenerator
    {
        /// <summary>
        /// Generates CWS Service Key from the Private key stored in the service config database
        /// </summary>
        /// <param name="target">Target Url</param>
        /// <returns>CWS Service Key</returns>
        /// <exception cref="System.InvalidOperationException">If PrivateKey is not configured</exception>
        /// <exception cref="System.InvalidOperationException">If there is a problem with the keys</exception>
        /// <exception cref="System.Configuration.ConfigurationErrorsException">If service is not configured properly</exception>
        public string GenerateServiceKey(string target, MonitorVirtualSiteContextBase monitorVirtualSiteContext)
        {
            // The fetcher is resolved from the container and then tied to the caller's virtual
            // site before any value is read, so configuration always comes from that site.
            var configurationFetcher = UnityDependencies.Default.Resolve<ICloudConfigurationFetcher>();
            configurationFetcher.VirtualSiteContext = monitorVirtualSiteContext;

            string encryptedPrivateKey = configurationFetcher.GetStringValue(ServiceConfigurationType.PrivateKey);
            // This is checked before decoding, so a missing key gives a clear error instead of a
            // format exception from Base64 decoding.
            if (string.IsNullOrEmpty(encryptedPrivateKey))
            {
                // If the configuration is missing it means that PnAA will fail for 
                // CWS logit notifications
                throw new InvalidOperationException("PrivateKey is not found in the monitoring database.");
            }

            // A value that is not valid Base64 throws FormatException here, which is not among the
            // documented exceptions.
            byte[] encrpytedPrivateKeyByte = Convert.FromBase64String(encryptedPrivateKey);
            string privateKey = null;
            using (SecureString secureKey = KeySharing.GetInstance(monitorVirtualSiteContext).DecryptSecret(encrpytedPrivateKeyByte))
            {
                // The decrypted key leaves the SecureString and becomes an ordinary managed string
                // for the rest of the call.
                privateKey = new string(PasswordContainer.FromSecureString(secureKey).Password);
            }

            var serviceName = configurationFetcher.GetStringValue(ServiceConfigurationType.ServiceName);
            var instanceId = configurationFetcher.GetStringValue(ServiceConfigurationType.InstanceId);

            // A key that decrypts to empty is reported as a configuration error together with a
            // missing service name or instance id.
            if (string.IsNullOrEmpty(privateKey) || string.IsNullOrEmpty(serviceName) || string.IsNullOrEmpty(instanceId))
            {
                throw new ConfigurationErrorsException("Service is not properly configured");
            }

            return CreateServiceKey(privateKey, serviceName, instanceId, target);
        }

        /// <summary>
        /// Generates CWS Service Key from the passed details
        /// </summary>
        /// <param name="privateKey">Private Key for the service</param>
        /// <param name="serviceName">Service Name</param>
        /// <param name="instanceId">Instance Id for the service</param>
        /// <param name="targetUrl">Target Url</param>
        /// <returns>CWS Service Key</returns>
        private string CreateServiceKey(string privateKey, string serviceName, string instanceId, string targetUrl)
        {
            try
            {
                // The handler is created from the plain private key and disposed once the key is
                // made.
                using (CwsServiceKeyHandler serviceKeyHandler = new CwsServiceKeyHandler(privateKey))
                {
                    return serviceKeyHandler.CreateKey(new CwsServiceKeyDescriptor
                    {
                        InstanceId = instanceId,
                        ServiceName = serviceName,
                        TargetUrl = targetUrl,
                    });
                }
            }
            catch (ArgumentException exception)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr(
                                                                "CreateServiceKey : Exception while generating service key : {0} * {1} * {2} * {3}",
                                                                exception.Message,
                                                                exception.Source,
                                                                exception.InnerException,
                                                                exception.StackTrace);
            }

            return null;
        }
    }
}
