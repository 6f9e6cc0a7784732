/*
 * Turns a comma-separated key=value connection string into service registry settings by reading
 * its backend key and passing the whole string to the matching settings parser. Get looks first in
 * the shared ServiceSettings.Instance.ServiceRegistrySettings list, then in the
 * SERVICE_REGISTRY_SETTINGS environment variable, then in the ServiceRegistry registry key's
 * ConnectionString. It caches any non-empty result in that list. ServiceRegistrySettings.Get fills
 * the same list, so whichever of the two runs first decides what later calls of either one see.
 */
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
    public static class ServiceRegistrationSettingsFactory
    {
        /// <summary>
        /// Parses the specified connection string and returns instance of <see cref="IServiceRegistrySettings"/>.
        /// </summary>
        /// <param name="str">Connection string</param>
        /// <returns>Instance of <see cref="IServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> Parse(string str)
        {
            var connectionString = default(string);
            // A null str throws NullReferenceException here. An empty one yields no pairs, so the
            // backend stays null and the method logs and returns an empty sequence.
            var split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var keyValPair in split)
            {
                var pairParts = keyValPair.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the first backend pair counts. A bare "backend" has one element after the
                // split, so pairParts[1] throws IndexOutOfRangeException. A pair of only "=" has
                // no elements, so pairParts[0] throws the same.
                if (pairParts[0].Equals("backend", StringComparison.OrdinalIgnoreCase))
                {
                    connectionString = pairParts[1].ToUpperInvariant();
                    break;
                }
            }

            if (!string.IsNullOrEmpty(connectionString))
            {
                switch (connectionString)
                {
                    case "SVCREGISTRY":
                        return ServiceRegistrySettings.Parse(str);

                    case "NOOP":
                        return new[]
                        {
                            NoOpRegistrySettings.Parse(str),
                        };
                }
            }

            // Reached for a missing backend or for any value other than SVCREGISTRY or NOOP. In
            // that case the method returns no settings rather than throwing.
            Log.TraceErr(
                "ServiceRegistrationSettingsFactory.Parse: Failed to parse '{0}' as specified backend '{1}' is not supported",
                str,
                connectionString);

            return Enumerable.Empty<IServiceRegistrySettings>();
        }

        /// <summary>
        /// Parses the service registry settings from registry.
        /// </summary>
        /// <returns>Instances of <see cref="IServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> ParseFromRegistry()
        {
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config\\ServiceRegistry"))
            {
                if (key != null)
                {
                    var connectionString = (string)key.GetValue("ConnectionString");
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        return Parse(connectionString);
                    }
                }
            }

            Obrotro.Fma.Sdk.Utilities.Log.TraceErr(
                "ServiceRegistrationSettingsFactory.ParseFromRegistry: Failed to locate service registry connection string from registry" +
                " at '{0}\\[{1}]'",
                    "SOFTWARE\\Obrotro\\Config\\ServiceRegistry",
                    "ConnectionString");
            return Enumerable.Empty<IServiceRegistrySettings>();
        }

        /// <summary>
        ///  Gets list of service registration settings.
        /// </summary>
        /// <returns>Instances of <see cref="IServiceRegistrySettings"/></returns>
        public static IEnumerable<IServiceRegistrySettings> Get()
        {
            List<IServiceRegistrySettings> settings;
            // A non-empty cache is returned as the shared list itself, not as a copy.
            if (ServiceSettings.Instance.ServiceRegistrySettings.Any())
            {
                // this happens because ServiceSettings is Singleton
                settings = ServiceSettings.Instance.ServiceRegistrySettings;
            }
            else
            {
                var envValue = Environment.GetEnvironmentVariable("SERVICE_REGISTRY_SETTINGS");
                settings = envValue != null
                    ? Parse(envValue).ToList()
                    : ParseFromRegistry().ToList();

                // The ToList above runs the deferred parsing once, so URI or constructor errors
                // surface there. An empty result is not cached, so the next call repeats the
                // environment and registry lookup.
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
                    Obrotro.Fma.Sdk.Utilities.Log.TraceEntryExit("ServiceRegistrationSettingsFactory.Get: {0}", setting);
                }
            }

            return settings;
        }
    }
}
