/*
 * Supplies the service name, instance id and decrypted private key from settings that the injected
 * fetcher reads from the monitoring database.
 */
using System;
using System.Security;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.WorkspaceAnalytics.Common;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class CloudServiceConfig : IServiceKeyConfigHandler
    {
        private ICloudConfigurationFetcher _cloudConfigFetcher;

        public CloudServiceConfig(ICloudConfigurationFetcher cloudConfigFetcher)
        {
            _cloudConfigFetcher = cloudConfigFetcher;
        }

        /// <summary>
        /// A missing or empty stored value throws InvalidOperationException. A stored value that is
        /// not valid base64 makes Convert.FromBase64String throw FormatException.
        /// </summary>
        public string GetPrivateKey()
        {
            // Peek the key from database
            string encyrptedPrivateKey = _cloudConfigFetcher.GetStringValue(ServiceConfigurationType.PrivateKey, null);
            if (string.IsNullOrEmpty(encyrptedPrivateKey))
            {
                throw new InvalidOperationException("PrivateKey is not found in the monitoring database.");
            }

            // Decrypt the private key since it's a secret
            SecureString securePrivateKey = KeySharing.GetInstance().DecryptSecret(Convert.FromBase64String(encyrptedPrivateKey));

            // Copies the decrypted secret out of the SecureString into an ordinary managed string
            // for the caller.
            return new string(PasswordContainer.FromSecureString(securePrivateKey).Password);
        }

        /// <summary>
        /// Unlike GetPrivateKey, this returns the stored text as is, with no decoding.
        /// </summary>
        public string GetServiceName()
        {
            string serviceName = _cloudConfigFetcher.GetStringValue(ServiceConfigurationType.ServiceName, null);
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new InvalidOperationException("ServiceName is not found in the monitoring database.");
            }

            return serviceName;
        }

        /// <summary>
        /// Has no presence check, so it returns null when the setting is absent.
        /// </summary>
        public string GetInstanceId()
        {
            return _cloudConfigFetcher.GetStringValue(ServiceConfigurationType.ServiceInstanceId, null);
        }
    }
}
