/*
 * Describes one service registry endpoint (URI, store name, TTL in minutes, enabled and anonymous
 * flags) and builds it from either a connection string or the local machine registry. Parse turns
 * a comma-separated key=value string into one instance per listed URL. ParseFromRegistry reads at
 * most one instance from fixed registry keys and returns null when anything is missing or fails.
 * Get returns the list cached in ServiceSettings.Instance; otherwise it parses
 * SERVICE_REGISTRY_SETTINGS through ServiceRegistrationSettingsFactory or falls back to the
 * registry, and it caches any non-empty result.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Obrotro.Fma.Sdk.Utilities;
    using Microsoft.Win32;

    /// <summary>
    /// Holds the configurations for service registration
    /// </summary>
    public sealed class ServiceRegistrySettings : IServiceRegistrySettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceRegistrySettings"/> class.
        /// </summary>
        /// <param name="uri">The url for the registry.</param>
        /// <param name="store">The store for registration.</param>
        /// <param name="ttl">The time to live in minutes.</param>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        public ServiceRegistrySettings(Uri uri, string store, int ttl, bool enabled = false, bool anonymous = false)
        {
            // Logging comes before the null checks, so a call with a null uri or store is traced
            // before it throws ArgumentNullException.
            Log.TraceEntryExit(
                "ServiceRegistrySettings.ServiceRegistrySettings: url:{0}, store:{1}, ttl:{2}, enabled:{3}, anonymous:{4}",
                uri,
                store,
                ttl,
                enabled,
                anonymous);
            this.Uri = uri ?? throw new ArgumentNullException("uri");
            this.StoreName = store ?? throw new ArgumentNullException("store");
            this.TtlInMinutes = ttl;
            this.Enabled = enabled;
            this.Anonymous = anonymous;
        }

        /// <inheritdoc/>
        public Uri Uri { get; }

        /// <inheritdoc/>
        public string StoreName { get; }

        /// <inheritdoc/>
        public int TtlInMinutes { get; }

        /// <inheritdoc/>
        public bool Enabled { get; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                // This is the lower-case form of the SVCREGISTRY backend value that the factory
                // dispatches on.
                return "svcregistry";
            }
        }
        /// <inheritdoc/>
        public bool Anonymous { get; }

        /// <summary>
        /// Parses the specified connection string and returns instance of <see cref="IServiceRegistrySettings"/>.
        /// </summary>
        /// <param name="str">Connection string</param>
        /// <returns>Instance of <see cref="ServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(nameof(str));
            }

            Log.TraceEntryExit("ServiceRegistrySettings.Parse: {0}", str);

            // Stays empty if no url, uri, urls or uris pair is found, so a string with only a
            // store still yields no settings.
            var settings = Enumerable.Empty<IServiceRegistrySettings>();

            var store = default(string);
            var ttl = 5;
            var enabled = false;
            var anonymous = false;
            var split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            var urlSplits = default(string[]);
            foreach (var keyValPair in split)
            {
                var pairParts = keyValPair.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // Pairs that do not split into exactly two parts are skipped without notice. This
                // includes a key with no value and any value that itself contains '=', such as a
                // URL with a query string.
                if (pairParts.Length == 2)
                {
                    if (pairParts[0].Equals("store", StringComparison.OrdinalIgnoreCase))
                    {
                        store = pairParts[1];
                    }
                    else if (pairParts[0].Equals("ttl", StringComparison.OrdinalIgnoreCase))
                    {
                        // int.Parse throws FormatException for non-numbers and OverflowException
                        // outside the Int32 range. bool.Parse below accepts only "true" or
                        // "false", in any case.
                        ttl = int.Parse(pairParts[1], CultureInfo.InvariantCulture);
                    }
                    else if (pairParts[0].Equals("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        enabled = bool.Parse(pairParts[1]);
                    }
                    else if (pairParts[0].Equals("anonymous", StringComparison.OrdinalIgnoreCase))
                    {
                        anonymous = bool.Parse(pairParts[1]);
                    }else if (pairParts[0].Equals("urls", StringComparison.OrdinalIgnoreCase) ||
                             pairParts[0].Equals("uris", StringComparison.OrdinalIgnoreCase))
                    {
                        urlSplits = pairParts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else if (pairParts[0].Equals("url", StringComparison.OrdinalIgnoreCase) ||
                             pairParts[0].Equals("uri", StringComparison.OrdinalIgnoreCase))
                    {
                        urlSplits = new[] { pairParts[1] };
                    }
                }
            }

            if (urlSplits != null)
            {
                settings = urlSplits.Select(
                    urlSplit => new ServiceRegistrySettings(new Uri(urlSplit, UriKind.Absolute), store, ttl, enabled, anonymous));
            }

            return settings;
        }

        /// <summary>
        /// Parses from registry. This is a fallback if env variable is not specified.
        /// </summary>
        /// <returns>The settings read from the registry.</returns>
        public static IServiceRegistrySettings ParseFromRegistry()
        {
            var enabled = false;

            var ttl = 5;
            try
            {
                using (var configKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config"))
                {
                    if (configKey != null)
                    {
                        // The flag must be a DWORD equal to 1. A value of another type throws
                        // InvalidCastException, which the catch turns into a null result.
                        enabled = ((int)configKey.GetValue("FmaServiceRegistration", 0)) == 1;
                    }
                }

                // When the flag is off or the Config key is absent, the method returns null
                // without reading ServiceRegistry, so any instance built below has Enabled set to
                // true.
                if (enabled)
                {
                    using (
                        var serviceRegistryKey =
                            Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config\\ServiceRegistry"))
                    {
                        if (serviceRegistryKey != null)
                        {
                            // Mandatory input parameters to ServiceRegistrySettings.
                            var storeName = (string)serviceRegistryKey.GetValue("StoreName");
                            var url = (string)serviceRegistryKey.GetValue("Url");
                            var uri = url != null ? new Uri(url, UriKind.Absolute) : null;

                            // Optional Input Parameters.
                            ttl = (int)serviceRegistryKey.GetValue("TtlInMinutes", ttl);
                            // Anonymous must be a string value such as "1". A DWORD fails the cast
                            // and, like a non-numeric string, ends in the catch with a null
                            // return. The TtlInMinutes cast above expects a DWORD.
                            var anonymous = int.Parse((string)serviceRegistryKey.GetValue("Anonymous", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture);
                            // Url and StoreName are required. A missing Url or an empty StoreName
                            // gives null instead of letting the constructor throw.
                            return uri == null || string.IsNullOrEmpty(storeName)
                                  ? null
                                  : new ServiceRegistrySettings(uri, storeName, ttl, enabled, anonymous == 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so callers only ever see null.
                Log.TraceError(TraceMessageCatalog.ErrorInReadingValueFromRegistryKey("StoreName", "Url", "SOFTWARE\\Obrotro\\Config\\ServiceRegistry", VirtualSiteManager.ServiceName, ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Gets the list of service registration settings.
        /// </summary>
        /// <returns><see cref="List{IServiceRegistrySettings}"/></returns>
        public static IEnumerable<IServiceRegistrySettings> Get()
        {
            // Starts empty so that a null registry result is returned as an empty list rather than
            // as null.
            var settings = new List<IServiceRegistrySettings>();

            // The cached list is returned as the shared object itself, and
            // ServiceRegistrationSettingsFactory.Get fills the same list.
            if (ServiceSettings.Instance.ServiceRegistrySettings.Any())
            {
                // this happens because ServiceSettings is Singleton
                settings = ServiceSettings.Instance.ServiceRegistrySettings;
            }
            else
            {
                var envValue =
                    Environment.GetEnvironmentVariable("SERVICE_REGISTRY_SETTINGS");

                if (envValue != null)
                {
                    // The factory dispatches on the backend key, so the environment value needs
                    // backend=svcregistry or backend=noop, or the result is an empty list. ToList
                    // forces the deferred parse here.
                    settings = ServiceRegistrationSettingsFactory.Parse(envValue).ToList();
                }
                else
                {
                    // Only one service registration setting comes from the registry keys.
                    var setting = ServiceRegistrySettings.ParseFromRegistry();
                    
                    // Add to new list in order to maintain list compatibility.
                    if (setting != null)
                    {
                        settings = new[] { setting }.ToList();
                    }
                }

                // Empty results are not cached, so each later call tries the environment variable
                // and the registry again.
                if (settings.Any())
                {
                    // cache it for future usages.
                    ServiceSettings.Instance.ServiceRegistrySettings.AddRange(settings);
                }
            }

           if (settings.Any())
            {
                foreach (var setting in settings)
                {
                    Obrotro.Fma.Sdk.Utilities.Log.TraceEntryExit("ServiceRegistrySettings.Get: {0}", setting);
                }
            }

            return settings;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Uses the invariant culture so that the formatted TTL and flag values do not depend
            // on the current thread's culture.
            var output = string.Format(
                CultureInfo.InvariantCulture,
                "Url:{0}, Store:{1}, TTL:{2}, Enabled:{3}, Anonymous:{4}",
                this.Uri,
                this.StoreName,
                this.TtlInMinutes,
                this.Enabled,
                this.Anonymous);

            return output;
        }
    }
}
