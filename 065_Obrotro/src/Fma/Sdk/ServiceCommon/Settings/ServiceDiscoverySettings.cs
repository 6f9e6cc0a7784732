/*
 * Builds the service registry settings used for discovery from three sources in turn: entries
 * already held in ServiceSettings, then an environment variable string handed to
 * ServiceDiscoverySettingsFactory.Parse, then the local machine registry. Get returns the held
 * entries when there are any. Otherwise it reads the environment or the registry and stores any
 * non-empty result back in ServiceSettings, so later calls reuse it. Parse reads a comma-separated
 * key=value string and ParseFromRegistry reads several registry keys. Both yield one entry per
 * URI, and only when discovery is enabled.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;
    using Utilities;
    using Obrotro.Diagnostics.Tracing;

    public static class ServiceDiscoverySettings
    {
        public static IEnumerable<IServiceRegistrySettings> Parse(string str)
        {
            // Null and empty input both throw ArgumentNullException, so an empty string is never
            // read as "no settings".
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(nameof(str));
            }

            Log.TraceEntryExit("ServiceDiscoverySettings.Parse: {0}", str);
            var serviceRegistrySettingsList = new List<IServiceRegistrySettings>();
            // Keys missing from the string keep these defaults: no store, disabled, not anonymous
            // and no URIs. A string without enabled=true therefore yields an empty list.
            string store = null;
            var enabled = false;
            var anonymous = false;
            string[] uris = null;
            foreach (var item in str.Split(',').Where(x => !string.IsNullOrEmpty(x)))
            {
                // Splitting on every '=' and dropping empty parts means "key=" or "=value" gives
                // one part, and a value that itself contains '=' gives three. Either way Length is
                // not 2 and the pair is silently ignored, as are unknown keys.
                var splits = item.Split('=').Where(x => !string.IsNullOrEmpty(x)).ToArray();
                if (splits.Length == 2)
                {
                    if (splits[0].Equals("store", StringComparison.OrdinalIgnoreCase))
                    {
                        store = splits[1];
                    }
                    else if (splits[0].Equals("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        // bool.Parse accepts only "true" or "false", case-insensitive, and throws
                        // FormatException otherwise; the exception reaches the caller.
                        enabled = bool.Parse(splits[1]);
                    }
                    else if (splits[0].Equals("anonymous", StringComparison.OrdinalIgnoreCase))
                    {
                        anonymous = bool.Parse(splits[1]);
                    }
                    else if (splits[0].Equals("urls", StringComparison.OrdinalIgnoreCase) ||
                        splits[0].Equals("uris", StringComparison.OrdinalIgnoreCase))
                    {
                        uris = splits[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else if (splits[0].Equals("url", StringComparison.OrdinalIgnoreCase) ||
                        splits[0].Equals("uri", StringComparison.OrdinalIgnoreCase))
                    {
                        // The single form replaces any list set earlier, so the last url, uri,
                        // urls or uris key in the string wins.
                        uris = new[] { splits[1] };
                    }
                }
            }

            // Entries are produced only when there is at least one URI and enabled is true; store
            // may still be null.
            if (uris != null && uris.Any() && enabled)
            {
                // Each URI becomes its own entry sharing store, enabled and anonymous. new Uri
                // with UriKind.Absolute throws UriFormatException for a relative or malformed URI,
                // which ends the whole parse.
                serviceRegistrySettingsList.AddRange(uris.Select(urlSplit =>
                    new ServiceRegistrySettings(new Uri(urlSplit, UriKind.Absolute), store, 0, enabled, anonymous)));
            }

            return serviceRegistrySettingsList;
        }

        public static IEnumerable<IServiceRegistrySettings> Get()
        {
            List<IServiceRegistrySettings> serviceRegistrySettingsList;
            // ServiceSettings.Instance serves as a process-wide cache: once it holds entries, the
            // environment and the registry are not read again.
            if (ServiceSettings.Instance.ServiceDiscoverySettings.Any())
            {
                serviceRegistrySettingsList = ServiceSettings.Instance.ServiceDiscoverySettings;
            }
            else
            {
                // Fallback to using windows environment variables and then registry oon first level getters
                var str = Environment.GetEnvironmentVariable("SERVICE_DISCOVERY_SETTINGS") ??
                    Environment.GetEnvironmentVariable("SERVICE_REGISTRY_SETTINGS");
                // SERVICE_DISCOVERY_SETTINGS takes precedence over SERVICE_REGISTRY_SETTINGS. The
                // registry is read only when neither variable is defined, so a variable that is
                // defined but empty still goes to the parser.
                serviceRegistrySettingsList = str != null ? ServiceDiscoverySettingsFactory.Parse(str).ToList() : ParseFromRegistry().ToList();
                // An empty result is not cached, so each later call reads the environment and the
                // registry again.
                if (serviceRegistrySettingsList.Any())
                {
                    ServiceSettings.Instance.ServiceDiscoverySettings.AddRange(serviceRegistrySettingsList);
                }
            }

            // Each entry is traced on every call, whether it came from the cache or was just read.
            if (serviceRegistrySettingsList.Any())
            {
                foreach (var registrySettings in serviceRegistrySettingsList)
                {
                    Log.TraceEntryExit("ServiceDiscoverySettings.Get: {0}", registrySettings);
                }
            }

            return serviceRegistrySettingsList;
        }

        /// <summary>
        /// Reads the enable flag from Config, the store name and one Url from
        /// Config\ServiceRegistry, and a URL list from Config\ServiceDiscovery. It yields one
        /// non-anonymous entry per URL only when enabled, store and at least one URL are all
        /// present. Any exception is logged and swallowed, and the list is returned as far as it
        /// was filled.
        /// </summary>
        private static IEnumerable<IServiceRegistrySettings> ParseFromRegistry()
        {
            const string HomerRegKeyName = @"SOFTWARE\Obrotro\Config";
            const string ServiceRegistryValueGetter = @"SOFTWARE\Obrotro\Config\ServiceRegistry";
            const string ServiceDiscoveryValueGetter = @"SOFTWARE\Obrotro\Config\ServiceDiscovery";
            const string ServiceRegistrationValueName = @"FmaServiceRegistration";
            const string ServiceDiscoveryUrisValueName = @"URLs";
            const string StoreValueName = @"StoreName";
            const string StoreUrlValueName = @"Url";

            string store;
            // Discovery is disabled unless the flag value is found and equals 1.
            var enabled = false;
            var serviceRegistrySettingsList = new List<IServiceRegistrySettings>();
            try
            {
                using (var homerHklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HomerRegKeyName))
                {
                    // Determine whether to use service registry & discovery either config/FmaServiceRegistration
                    // 0 - false
                    // 1 - true
                    if (homerHklm != null)
                    {
                        // The value is cast to int, so a non-DWORD value throws
                        // InvalidCastException and ends in the catch with nothing added. A missing
                        // value defaults to 0, which means disabled.
                        enabled = ((int)homerHklm.GetValue(ServiceRegistrationValueName, 0)) == 1;
                    }
                }

                using (var serviceRegistry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServiceRegistryValueGetter))
                {
                    // Without the ServiceRegistry key nothing further is read, even if the
                    // ServiceDiscovery key holds URLs.
                    if (serviceRegistry != null)
                    {
                        // Read the store (homer specific getter part)
                        store = (string)serviceRegistry.GetValue(StoreValueName, null);
                        var discoveryAddress = new List<string>();

                        // Read discovery URL from first level getter
                        var serviceRegistryUrl = (string)serviceRegistry.GetValue(StoreUrlValueName, null);
                        // The single Url value, when present, comes first in the address list.
                        if (!string.IsNullOrEmpty(serviceRegistryUrl))
                        {
                            discoveryAddress.Add(serviceRegistryUrl);
                        }

                        // Read discovery URLs from second level getter
                        string[] discoveryUrlsSecondGetter = null;
                        using (var serviceDiscovery = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServiceDiscoveryValueGetter))
                        {
                            if (serviceDiscovery != null)
                            {
                                var urls = (string)serviceDiscovery.GetValue(ServiceDiscoveryUrisValueName, null);
                                if (!string.IsNullOrEmpty(urls))
                                {
                                    discoveryUrlsSecondGetter = urls.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                                }

                                // The trace records the addresses gathered so far, which at this
                                // point hold only the single Url value.
                                var traceContext = new TC();
                                traceContext.Add("*Event");
                                traceContext.Add("ServiceName", VirtualSiteManager.ServiceName);
                                traceContext.Add("Store", store);
                                traceContext.Add("Enabled", enabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                traceContext.Add("DiscoveryAddresses", string.Join(",", discoveryAddress));
                                Splunk.TraceInformation(traceContext, "Discovery addresses");
                            }
                        }

                        // Add to the list of discovery addreses
                        if (discoveryUrlsSecondGetter != null && discoveryUrlsSecondGetter.Length > 0)
                        {
                            discoveryAddress.AddRange(discoveryUrlsSecondGetter);
                        }

                        // Unlike Parse, the registry path also requires a non-empty store name.
                        if (discoveryAddress.Any() && !string.IsNullOrEmpty(store) && enabled)
                        {
                            // A relative or malformed URL makes new Uri throw, and the catch below
                            // logs it.
                            serviceRegistrySettingsList.AddRange(discoveryAddress.Select(url =>
                                    new ServiceRegistrySettings(new Uri(url, UriKind.Absolute), store, 0, enabled, false)));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The error is logged and not rethrown, so a registry problem leaves Get with
                // fewer or no settings instead of failing.
                var errorContext = new TC();
                errorContext.Add("*Event");
                errorContext.Add("ServiceName", VirtualSiteManager.ServiceName);
                errorContext.Add("Exception", exception.Message);
                Splunk.TraceError(errorContext,
                    "Error reading '{0}' or '{1}' or '{2}' value from registry key '{3}'", StoreValueName,
                    StoreUrlValueName, ServiceDiscoveryUrisValueName, ServiceRegistryValueGetter);
            }

            return serviceRegistrySettingsList;
        }
    }
}
