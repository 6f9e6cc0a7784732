/*
 * Supplies this machine's virtual sites from the local machine registry. If a MultipleVirtualSites
 * key exists, each GUID-named subkey becomes one descriptor. Otherwise one descriptor is built
 * from values under Config, falling back to an on-premises default with an empty GUID. Each
 * instance query rereads the registry through Refresh, which compares the reading with the cached
 * lists and raises VirtualSitesChanged only when something differs. The cached site and id lists
 * are replaced together rather than edited in place, so an event argument or a previously returned
 * collection keeps the state it was given.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;
    using Registry;
    using Utilities;
    using Utilities.Events;

    public sealed class HklmVirtualSiteProvider : IVirtualSiteProvider
    {

        /// <summary>
        /// Default descriptor with an empty GUID and an empty connection string. It is used when
        /// Config has no valid VirtualSiteId, and it is recognised later by reference.
        /// </summary>
        private readonly IVirtualSiteDescriptor _onPremVirtualSiteDescriptor;
        private readonly IRegistrySettings _registry;
        /// <summary>
        /// Both lists start empty and are swapped together whenever a change is detected.
        /// </summary>
        private List<string> _virtualSiteIds;
        private List<IVirtualSiteDescriptor> _virtualSites;

        public HklmVirtualSiteProvider() : this(TypeResolver<IVirtualSiteDBConnectionSettings>.Instance)
        {
        }

        public HklmVirtualSiteProvider(IVirtualSiteDBConnectionSettings registry)
        {
            Log.TraceEntryExit("HklmVirtualSiteProvider.ctor entry");
            _registry = registry;
            _virtualSiteIds = new List<string>();
            _virtualSites = new List<IVirtualSiteDescriptor>();
            // Created before Refresh so the single-site read can fall back to it.
            _onPremVirtualSiteDescriptor = new VirtualSiteDescriptor(Guid.Empty, string.Empty, null, null, null, null, null, null, this._registry);
            // The first Refresh fills the caches; any change event it raises happens before a
            // caller could subscribe.
            Refresh();

            Log.TraceEntryExit("HklmVirtualSiteProvider.ctor exit");
        }

        public event EventHandler<VirtualSiteProviderEventArgs> VirtualSitesChanged;

        /// <summary>
        /// Reads only Config\VirtualSiteId and does not touch any instance cache. Guid.Parse throws
        /// FormatException for a non-GUID value, unlike the TryParse used on the instance path. A
        /// missing key or value yields Guid.Empty.
        /// </summary>
        public static Guid SingleVirtualSiteId()
        {
            var virtualSiteId = Guid.Empty;
            string virtualSiteIdString = null;
            using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Config"))
            {
                if (regKey != null)
                {
                    virtualSiteIdString = regKey.GetValue("VirtualSiteId") as string;
                    if (!string.IsNullOrEmpty(virtualSiteIdString))
                    {
                        virtualSiteId = Guid.Parse(virtualSiteIdString);
                    }
                }
            }

            if (virtualSiteId == Guid.Empty)
            {
                Log.TraceMsg("HklmVirtualSiteProvider.SingleVirtualSiteId - no VirtualSiteId found, defaulting to Guid.Empty");
            }

            return virtualSiteId;
        }

        public IReadOnlyCollection<IVirtualSiteDescriptor> VirtualSites()
        {
            // Every call rereads the registry and may raise VirtualSitesChanged before returning.
            Refresh();
            return _virtualSites;
        }

        public IReadOnlyCollection<string> VirtualSiteIds(string svcName)
        {
            Refresh();
            // svcName does not affect the result; the ids of all cached sites are returned.
            return _virtualSiteIds;
        }

        /// <summary>
        /// Returns the cached descriptor itself when every value read matches it, and a new
        /// descriptor when any value differs. It returns the on-prem default when the Config key,
        /// its VirtualSiteId value or a parsable GUID is missing. notChanged is true when the first
        /// cached entry matches the reading.
        /// </summary>
        private IVirtualSiteDescriptor ReadSingleVirtualSiteDescriptorFromHklm(IRegistrySettings registry, out bool notChanged)
        {
            Log.TraceEntryExit("HklmVirtualSiteProvider.ReadSingleVirtualSiteDescriptorFromHklm entered");

            var virtualSiteDescriptor = _onPremVirtualSiteDescriptor;
            using (var regKey =  Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Config"))
            {
                // Assigned here so that the early return inside the using also leaves the out
                // value set.
                notChanged = false;
                if (regKey != null)
                {
                    var virtualSiteIdString = regKey.GetValue("VirtualSiteId", null) as string;
                    if (string.IsNullOrEmpty(virtualSiteIdString))
                    {
                        Log.TraceMsg("HklmVirtualSiteProvider.ReadSingleVirtualSiteDescriptorFromHklm: No VirtualSiteId found, defaulting to OnPrem default descriptor");
                    }
                    else
                    {
                        if (Guid.TryParse(virtualSiteIdString, out var virtualSiteId))
                        {
                            var connString = string.Empty;

                            if (registry != null)
                            {
                                // Without a settings object the connection string stays empty,
                                // which is also the value compared below.
                                connString = registry.GetString("ConnectionString", string.Empty);
                            }

                            // Missing values default to empty strings; "as string" gives null for
                            // a value stored as another registry type.
                            var serviceKey = regKey.GetValue("PrivateKey", string.Empty) as string;
                            var serviceInstanceId = regKey.GetValue("InstanceId", string.Empty) as string;
                            var serviceName = regKey.GetValue("ServiceName", string.Empty) as string;
                            var customerName = regKey.GetValue("TenantId", string.Empty) as string;
                            
                            if (_virtualSites != null)
                            {
                                // Only the first cached site is compared, because after a
                                // single-site read the cache holds exactly one.
                                var existingDescriptor = _virtualSites.FirstOrDefault();
                                if (existingDescriptor != null)
                                {
                                    // The descriptor stores an absent value as an empty string,
                                    // so absent values are read as empty strings to compare.
                                    if (existingDescriptor.VirtualSiteId.Equals(virtualSiteId)
                                    && (existingDescriptor.CustomerName.Equals(customerName, StringComparison.Ordinal)
                                        && existingDescriptor.ServiceKey.Equals(serviceKey, StringComparison.Ordinal)
                                        && existingDescriptor.ServiceName.Equals(serviceName, StringComparison.Ordinal)
                                        && existingDescriptor.ServiceInstanceId.Equals(serviceInstanceId, StringComparison.Ordinal)
                                        && existingDescriptor.SiteDBConnectionString.Equals(connString, StringComparison.Ordinal)))
                                    {
                                        // Returning the cached instance keeps reference identity,
                                        // so the caches are not replaced and no event is raised.
                                        notChanged = true;
                                        return existingDescriptor;
                                    }
                                }
                            }

                            // This descriptor receives the registry settings object, while
                            // descriptors from the multiple-site path receive null.
                            virtualSiteDescriptor = new VirtualSiteDescriptor(virtualSiteId, connString, serviceKey, serviceInstanceId, serviceName, customerName, null, null, registry);
                        }
                        else
                        {
                            Log.TraceErr("HklmVirtualSiteProvider.ReadSingleVirtualSiteDescriptorFromHklm: VirtualSiteId {0} is not a GUID", virtualSiteIdString);
                        }
                    }
                }
            }

            // A cached on-prem default is reported unchanged only while no site descriptor was
            // built.
            if (_virtualSites != null && virtualSiteDescriptor == _onPremVirtualSiteDescriptor)
            {
                var existingDescriptor = _virtualSites.FirstOrDefault();
                if (existingDescriptor != null)
                {
                    // Matching GUID and connection string shows the cache already holds the
                    // default. A cache holding a real site with some GUID X differs, so notChanged
                    // stays false and the default replaces it.
                    if (existingDescriptor.VirtualSiteId.Equals(_onPremVirtualSiteDescriptor.VirtualSiteId) &&
                        existingDescriptor.SiteDBConnectionString.Equals(_onPremVirtualSiteDescriptor.SiteDBConnectionString, StringComparison.Ordinal))
                    {
                        notChanged = true;
                    }
                }
            }

            Log.TraceEntryExit("HklmVirtualSiteProvider.ReadSingleVirtualSiteDescriptorFromHklm: Returning descriptor: {0}", virtualSiteDescriptor.ToString());
            return virtualSiteDescriptor;
        }

        /// <summary>
        /// Compares the subkey's values with existingDescriptor and returns that same instance when
        /// all of them match. When any value differs, or no descriptor was cached for this GUID, it
        /// returns a new descriptor with notChanged false. ConnectionString has no default here, so
        /// a missing value reads as null.
        /// </summary>
        private static IVirtualSiteDescriptor ReadVirtualSiteDescriptorFromKey(RegistryKey regKey, Guid virtualSiteId, IVirtualSiteDescriptor existingDescriptor, out bool notChanged)
        {
            Log.TraceEntryExit("HklmVirtualSiteProvider.ReadVirtualSiteDescriptorFromKey entered");
            notChanged = true;
            const string ConnectionStringValueName = "ConnectionString";
            const string CustomerName = "CustomerName";
            const string PrivateKeyValueName = "PrivateKey";
            const string InstanceIdValueName = "InstanceId";
            const string ServiceNameValueName = "ServiceName";
            
            var virtualSiteRegKey = regKey.OpenSubKey(virtualSiteId.ToString());
            var connectionString = virtualSiteRegKey.GetValue(ConnectionStringValueName) as string;
            var privateKey = virtualSiteRegKey.GetValue(PrivateKeyValueName, string.Empty) as string;
            var serviceInstanceId = virtualSiteRegKey.GetValue(InstanceIdValueName, string.Empty) as string;
            var serviceName = virtualSiteRegKey.GetValue(ServiceNameValueName, string.Empty) as string;
            var customerName = virtualSiteRegKey.GetValue(CustomerName, string.Empty) as string;

            if (existingDescriptor != null)
            {
                if (existingDescriptor.VirtualSiteId.Equals(virtualSiteId)
                    && (existingDescriptor.CustomerName.Equals(customerName, StringComparison.Ordinal)
                    && existingDescriptor.ServiceKey.Equals(privateKey, StringComparison.Ordinal)
                    && existingDescriptor.ServiceName.Equals(serviceName, StringComparison.Ordinal)
                    && existingDescriptor.ServiceInstanceId.Equals(serviceInstanceId, StringComparison.Ordinal)
                    && existingDescriptor.SiteDBConnectionString.Equals(connectionString, StringComparison.Ordinal)))
                {
                    Log.TraceEntryExit("HklmVirtualSiteProvider.ReadVirtualSiteDescriptorFromKey: Returning existing descriptor: {0} notChanged={1}", existingDescriptor.ToString(), notChanged);
                    return existingDescriptor;
                }
                notChanged = false;
            }
            else
            {
                notChanged = false;
            }
            var virtualSiteDescriptor = new VirtualSiteDescriptor(virtualSiteId, connectionString, privateKey, serviceInstanceId, serviceName, customerName, null, null, null);

            Log.TraceEntryExit("HklmVirtualSiteProvider.ReadVirtualSiteDescriptorFromKey: Returning notChanged={0} and descriptor: {1} ", notChanged, virtualSiteDescriptor.ToString());
            return virtualSiteDescriptor;
        }


        /// <summary>
        /// Chooses the multiple-site or single-site layout depending on whether the
        /// MultipleVirtualSites key exists. Both caches are replaced only when notChanged ends up
        /// false.
        /// </summary>
        private void ReadVirtualSitesFromHklm(IRegistrySettings registry, out bool notChanged)
        {
            Log.TraceEntryExit("HklmVirtualSiteProvider.ReadVirtualSitesFromHklm: enter");
            notChanged = true;

            const string mvSkPath = @"SOFTWARE\Obrotro\Config\MultipleVirtualSites";
            var mvRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(mvSkPath);
            if (mvRegKey != null)
            {
                var mvRegSubKeyNames = mvRegKey.GetSubKeyNames();
                // A different count already marks a change; for example, two cached sites and
                // three subkeys.
                notChanged = (_virtualSites.Count == mvRegSubKeyNames.Length);
                Log.TraceMsg("HklmVirtualSiteProvider.ReadVirtualSitesFromHklm: MultipleVirtualSites {0} to read", mvRegSubKeyNames.Length);
                var mvVirtualSites = new List<IVirtualSiteDescriptor>();
                if (mvRegSubKeyNames.Length > 0)
                {
                    foreach (var mvRegSubKeyName in mvRegSubKeyNames)
                    {
                        // Subkeys whose names are not GUIDs are logged and skipped, but they still
                        // count in the length compared with the cache.
                        if (Guid.TryParse(mvRegSubKeyName, out var virtualSiteId))
                        {
                            // Finds the cached descriptor with the same GUID, or null for a new
                            // site, so the order of subkeys does not matter.
                            var virtualSiteDescriptor = _virtualSites.Find(vsd => vsd.VirtualSiteId.Equals(virtualSiteId));
                            // A false siteNotChanged means this site differs from the cached
                            // one.
                            var descriptor = ReadVirtualSiteDescriptorFromKey(mvRegKey, virtualSiteId, virtualSiteDescriptor, out var siteNotChanged);
                            mvVirtualSites.Add(descriptor);
                            if (!siteNotChanged)
                            {
                                notChanged = false;
                            }
                        }
                        else
                        {
                            Log.TraceErr("HklmVirtualSiteProvider.ReadVirtualSitesFromHklm: invalid GUID found: {0}", mvRegSubKeyName);
                        }
                    }
                }
                // Together with the per-site checks, notChanged stays true only when the counts
                // match and every site matched its cached descriptor.
                if (_virtualSites.Count != mvRegSubKeyNames.Length)
                {
                    notChanged = false;
                }
                if (!notChanged)
                {
                        _virtualSites = mvVirtualSites;
                        // The id list is rebuilt from the new descriptors so both caches stay in
                        // step.
                        _virtualSiteIds = _virtualSites?.Select(vsd => vsd.VirtualSiteId.ToString()).ToList();
                }
            }
            else
            {
                // Without the MultipleVirtualSites key, the single-site reading decides notChanged
                // directly.
                var virtualSiteDescriptor = this.ReadSingleVirtualSiteDescriptorFromHklm(registry, out notChanged);
                if (!notChanged)
                {
                    _virtualSites = new List<IVirtualSiteDescriptor> { virtualSiteDescriptor };
                    _virtualSiteIds = new List<string> { _virtualSites[0].VirtualSiteId.ToString() };
                }
            }

            Log.TraceEntryExit("HklmVirtualSiteProvider.ReadVirtualSitesFromHklm: exit: notChanged={0} read {1} virtual site descriptors", notChanged, _virtualSites.Count);
        }

        private void Refresh()
        {
            // The event carries the new site list and is raised only after both caches were
            // replaced.
            ReadVirtualSitesFromHklm(_registry, out var notChanged);
            if (!notChanged)
            {
                VirtualSitesChanged.Fire(this, new VirtualSiteProviderEventArgs(_virtualSites));
            }
        }
    }
}
