namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Linq;
    using System.Security.AccessControl;
    using Obrotro.Fma.Sdk.Utilities;
    using Microsoft.Win32;

    /// <summary>
    /// Holds the configurations for registration with VirtualSiteRegistry
    /// </summary>
    public sealed class VirtualSiteRegistrySettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteRegistrySettings"/> class.
        /// </summary>
        /// <param name="url">The endpoint uri for the registry.</param>
        /// <param name="servicePoolId">The service pool for registration.</param>
        public VirtualSiteRegistrySettings(Uri url, string servicePoolId)
        {
            // The log masks only missing values; both values are written in clear otherwise.
            Log.TraceEntryExit(
                "VirtualSiteRegistrySettings.VirtualSiteRegistrySettings: servicePoolId:{0}, uri:{1}",
                string.IsNullOrEmpty(servicePoolId) ? "**missing**" : servicePoolId,
                url == null ? "**missing**" : url.ToString());
            // Both values are mandatory, so a connection string lacking url/uri or svc_pool_id
            // fails here with ArgumentNullException rather than in Parse.
            this.Uri = url ?? throw new ArgumentNullException("url");
            this.ServicePoolId = servicePoolId ?? throw new ArgumentNullException("servicePoolId");
        }

        /// <summary>
        /// Gets the endpoint Uri for virtual site registry
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// Gets the service pool ID for store registration.
        /// </summary>
        public string ServicePoolId { get; }

        /// <summary>
        /// Parses the specified connection string and returns instance of <see cref="VirtualSiteRegistrySettings"/>.
        /// </summary>
        /// <param name="str">Connection string</param>
        /// <returns>Instance of <see cref="VirtualSiteRegistrySettings"/></returns>
        public static VirtualSiteRegistrySettings Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(nameof(str));
            }

            var url = default(Uri);
            var servicePoolId = default(string);
            var split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var keyValPair in split)
            {
                var pairParts = keyValPair.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // Pairs with no value or with extra '=' characters are ignored, so a URL
                // containing '=' in its query is silently dropped.
                if (pairParts.Length == 2)
                {
                    if (pairParts[0].Equals("url", StringComparison.OrdinalIgnoreCase) ||
                        pairParts[0].Equals("uri", StringComparison.OrdinalIgnoreCase))
                    {
                        // "url" and "uri" are synonyms; the last one seen wins. An invalid value
                        // throws UriFormatException.
                        url = new Uri(pairParts[1]);
                    }
                    else if (pairParts[0].Equals("svc_pool_id", StringComparison.OrdinalIgnoreCase))
                    {
                        servicePoolId = pairParts[1];
                    }
                }
            }

            return new VirtualSiteRegistrySettings(url, servicePoolId);
        }

        /// <summary>
        /// Parses from registry. This is a fallback if env variable is not specified.
        /// </summary>
        /// <returns>The settings read from the registry.</returns>
        public static VirtualSiteRegistrySettings ParseFromRegistry()
        {
            var url = default(Uri);
            var servicePoolId = default(string);

            // The pool id lives on the Config key itself while the Url lives on the
            // VirtualSiteRegistry subkey.
            using (var virtualSiteConfigKey = Registry.LocalMachine
                .OpenSubKey("SOFTWARE\\Obrotro\\Config"))
            {
                if (virtualSiteConfigKey != null)
                {
                    // Opened with ExecuteKey rights, which is enough to read values without asking
                    // for write access.
                    using (var virtualSiteKey = virtualSiteConfigKey
                        .OpenSubKey("VirtualSiteRegistry", RegistryKeyPermissionCheck.Default, RegistryRights.ExecuteKey))
                    {
                        if (virtualSiteKey != null)
                        {
                            // A subkey without a Url value passes null to the Uri constructor,
                            // which throws ArgumentNullException.
                            url = new Uri((string)virtualSiteKey.GetValue("Url"));
                        }
                    }

                    servicePoolId = (string)virtualSiteConfigKey
                        .GetValue("ServicePoolId", null);
                }
            }

            // Missing keys leave url or servicePoolId null, which the constructor rejects.
            return new VirtualSiteRegistrySettings(url, servicePoolId);
        }

        /// <summary>
        /// Gets the registration endpoint and service pool Id.
        /// </summary>
        /// <returns>The settings.</returns>
        public static VirtualSiteRegistrySettings Get()
        {
            VirtualSiteRegistrySettings settings;

            // Once cached, later calls return the same instance; a failing parse throws before
            // anything is cached.
            if (ServiceSettings.Instance.VirtualSiteRegistrySettings != null)
            {
                // this happens because ServiceSettings is Singleton
                settings = ServiceSettings.Instance.VirtualSiteRegistrySettings;
            }
            else
            {
                var envValue =
                    Environment.GetEnvironmentVariable(
                        "VIRTUAL_SITE_SETTINGS");

                settings = envValue != null
                    ? VirtualSiteRegistrySettings.Parse(envValue)
                    : ParseFromRegistry();

                // cache it.
                ServiceSettings.Instance.VirtualSiteRegistrySettings = settings;
            }

            return settings;
        }
    }
}
