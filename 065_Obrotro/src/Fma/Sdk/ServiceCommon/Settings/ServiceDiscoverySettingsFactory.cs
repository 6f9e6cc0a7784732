namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>
    /// Factory for creating instances of <see cref="IServiceRegistrySettings"/>
    /// </summary>
    public static class ServiceDiscoverySettingsFactory
    {
        /// <summary>
        /// Parses the specified connection string and returns instance of <see cref="IServiceRegistrySettings"/>.
        /// </summary>
        /// <param name="str">Connection string</param>
        /// <returns>Instance of <see cref="IServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> Parse(string str)
        {
            // Only the first "backend" pair counts; its value is upper-cased so "noop", "NoOp" and
            // "NOOP" all match.
            var connectionString = default(string);
            var split = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var keyValPair in split)
            {
                // A pair with no '=' gives a one-element array, and a pair like "backend=" also
                // collapses to one element, so pairParts[1] throws IndexOutOfRangeException for
                // "backend" with no value.
                var pairParts = keyValPair.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (pairParts[0].Equals("backend", StringComparison.OrdinalIgnoreCase))
                {
                    connectionString = pairParts[1].ToUpperInvariant();
                    break;
                }
            }

            // Discovery accepts only the NOOP backend; any other or absent backend is logged and
            // yields an empty sequence rather than throwing.
            if (!string.IsNullOrEmpty(connectionString) && connectionString == "NOOP")
            {
                return new[]
                {
                    NoOpRegistrySettings.Parse(str),
                };
            }

            // The whole input string is written to the log here, so anything placed in it is
            // visible in traces.
            Log.TraceErr(
                "ServiceDiscoverySettingsFactory.Parse: Failed to parse '{0}' as specified backend '{1}' is not supported",
                str,
                connectionString);

            return Enumerable.Empty<IServiceRegistrySettings>();
        }

        /// <summary>
        /// Parses the service discovery settings from registry.
        /// </summary>
        /// <returns>Instances of <see cref="IServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> ParseFromRegistry()
        {
            // The discovery key is read first; an empty or missing ConnectionString there falls
            // through to the registration key.
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config\\ServiceDiscovery"))
            {
                if (key != null)
                {
                    var connectionString = (string)key.GetValue("ConnectionString");
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        // A non-empty string found here is returned even when Parse gives nothing,
                        // so the fallback key is not tried in that case.
                        return Parse(connectionString);
                    }
                }
            }

            // fallback to service registration
            using (var fallbackKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config\\ServiceRegistry"))
            {
                if (fallbackKey != null)
                {
                    var connectionString = (string)fallbackKey.GetValue("ConnectionString");
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        return Parse(connectionString);
                    }
                }
            }

            Obrotro.Fma.Sdk.Utilities.Log.TraceErr(
                ("ServiceDiscoverySettingsFactory.ParseFromRegistry: Failed to locate service discovery connection string from registry" +
                    " at '{0}\\[{2}]' or '{1}\\[{2}]'"),
                    "SOFTWARE\\Obrotro\\Config\\ServiceDiscovery",
                    "SOFTWARE\\Obrotro\\Config\\ServiceRegistry",
                    "ConnectionString");
            return Enumerable.Empty<IServiceRegistrySettings>();
        }

        /// <summary>
        ///  Gets list of discovery service registration settings.
        /// </summary>
        /// <returns>Instances of <see cref="IServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> Get()
        {
            List<IServiceRegistrySettings> settings;
            // A non-empty cached list wins; an empty result is never cached, so each call repeats
            // the environment and registry lookup until something parses.
            if (ServiceSettings.Instance.ServiceDiscoverySettings.Any())
            {
                // this happens because ServiceSettings is Singleton
                settings = ServiceSettings.Instance.ServiceDiscoverySettings;
            }
            else
            {
                // SERVICE_DISCOVERY_SETTINGS takes precedence; SERVICE_REGISTRY_SETTINGS is used
                // only when the first is not set at all. An empty but set variable still blocks
                // the registry path.
                var envValue =
                    Environment.GetEnvironmentVariable("SERVICE_DISCOVERY_SETTINGS") ??
                    Environment.GetEnvironmentVariable("SERVICE_REGISTRY_SETTINGS");

                // ToList materialises the sequence once so the cache and the log loop see the same
                // items.
                settings = envValue != null
                    ? Parse(envValue).ToList()
                    : ParseFromRegistry().ToList();

                if (settings.Any())
                {
                    // cache it for future usages.
                    ServiceSettings.Instance.ServiceDiscoverySettings.AddRange(settings);
                }
            }

            if (settings.Any())
            {
                foreach (var setting in settings)
                {
                    Obrotro.Fma.Sdk.Utilities.Log.TraceEntryExit("ServiceDiscoverySettingsFactory.Get: {0}", setting);
                }
            }

            return settings;
        }
    }
}
