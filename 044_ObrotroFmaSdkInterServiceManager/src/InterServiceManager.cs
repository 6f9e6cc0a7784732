using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
using Obrotro.Fma.Sdk.InterServiceManager.SharedTypes;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.InterServiceManager
{
    /// <summary>
    /// Main entry point for ISM CS client for communicating with Delivery Site (DSs).
    /// Also provides an API for establishing new clients to communicate with any ISM service.
    /// Must be initialized before use by calling <see cref="Initialize"/> with a service group uid and a service discovery,
    /// or by calling <see cref="Reset"/>.
    /// </summary>
    public sealed class InterServiceManager : IInterServiceManager, IDisposable
    {
        private Timer refreshTimer;

        private Guid cachedPrimaryZoneUid;

        private Guid cachedlocalZoneUid;

        /// <summary>
        /// True if the cache content should include the edge servers list
        /// </summary>
        /// <remarks>
        /// Retrieval of the edge servers list has to be specifically 
        /// requested for each ISM instance.
        /// </remarks>
        private bool fetchEdgeServers;

        /// <summary>
        /// Reference counted CS client to store to send services messages to CS.
        /// Takes care of rebinding on transport error etc.
        /// </summary>
        private WcfClientBase<IConfigurationServiceApi> ccsClient;

        /// <summary>
        /// The blacklisting time period for an untrusted remote machine in seconds.
        /// </summary>
        private const int DefaultBlackListPeriod = 1;

        /// <summary>
        /// True if the first refresh has been done successfully
        /// </summary>
        private bool firstRefreshDone;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly IFmaLog log;

        /// <summary>
        /// The sid of the computer that initialized ISM.
        /// </summary>
        private readonly string computerSid;

        readonly ServiceFamily ccsServiceFamily = new ServiceFamily(
            "Config",
            "InterService",
            2,
            2);

        /// <summary>
        /// Lock to synchronize access to local cache
        /// </summary>
        /// <remarks>
        /// The use of this lock to synchronize access to the local cache assumes that the cache access
        /// is a series of quick operation; example: get, set, reset.  These operations are 
        /// should be very fast and order of nano seconds.
        ///
        /// If the local cache design is changed to some mechanism allows longer access times,
        /// should revisit the use of a global lock. Otherwise this lock could be a source of
        /// thread starvation and hangs.
        /// </remarks>
        private readonly object cacheLock = new object();

        /// <summary>
        /// Lock to synchronize the first() refresh.
        /// The first refresh has to block the calling thread until the remote ISM gets
        /// a chance to refresh itself.
        /// </summary>
        private readonly object firstRefreshLock = new object();

        /// <summary>
        /// The cache of all known service instances.
        /// </summary>
        private CachedServiceInstance[] cachedServiceInstances = Array.Empty<CachedServiceInstance>();

        /// <summary>
        /// A cache of site addresses based of all known service instances. Some callers might need this to construct binding addresses.
        /// </summary>
        private IPAddress[] cachedSiteIPAddresses = Array.Empty<IPAddress>();

        /// <summary>
        /// A cache of configuration service account Sids for all zones.
        /// </summary>
        private string[] cachedInterServiceAccountSids = Array.Empty<string>();

        /// <summary>
        /// A cache of configuration service account Sids excluding the current server's sid
        /// </summary>
        private string[] cachedPeerServiceAccountSids = Array.Empty<string>();

        /// <summary>
        /// A cache of zones.
        /// </summary>
        private Zone[] cachedZones = Array.Empty<Zone>();

        /// <summary>
        /// A cache of Edge Servers
        /// </summary>
        private EdgeServer[] cachedEdgeServers = Array.Empty<EdgeServer>();

        /// <summary>
        /// Flag to indicate if the service group uid has to be checked
        /// when receiving the list of instances from CS
        /// </summary>
        private bool checkServiceGroupUid = CheckServiceGroupUid();

        /// <summary>
        /// The frequency at which we should recontact the configuration server to refresh our cache.
        /// </summary>
        private TimeSpan refreshPeriod = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Represents the untrusted machines.
        /// <remarks>
        /// The Key is the sid of machine.
        /// The Value is the time at which the machine was last found untrusted.
        /// If there is no entry in the dictionary, the machine is considered trusted.
        /// </remarks>
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> untrustedMachines =
            new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Do not use this constructor in IS Services.
        /// </summary>
        public InterServiceManager(
            string computerSid,
            IFmaLog log,
            Guid virtualSiteId)
            :
            this(computerSid, log, () => false, virtualSiteId)
        {
        }

        /// <summary>
        /// Constructs the object.
        /// Must only be instantiated once in client code.  
        /// Before the InterServiceManager service can be used <see cref="Initialize"/> or <see cref="Reset"/> must be called.
        /// </summary>
        /// <param name="computerSid">
        /// The sid of the machine calling ISM. 
        /// </param>
        /// <param name="log">
        /// Logger object to log traces to.
        /// </param>
        /// <param name="isThisServiceTrusted">
        /// A function that makes a callback to determine if the calling service is trusted.
        /// </param>
        /// <param name="virtualSiteId">
        /// Virtual site identifier.
        /// </param>
        /// <exception cref="ArgumentException">
        /// <paramref name="computerSid"/> is null or Empty. 
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="log"/> is null.
        /// </exception>
        public InterServiceManager(
            string computerSid,
            IFmaLog log,
            Func<bool> isThisServiceTrusted,
            Guid virtualSiteId)
        {
            if (string.IsNullOrEmpty(computerSid))
            {
                throw new ArgumentException("computerSid must not be null or empty", nameof(computerSid));
            }
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log.TraceEntryExit("Enter:InterServiceManager.Constructor computerSid:{0}, VirtualSiteId:{1}", computerSid, virtualSiteId);
            Initialized = false;
            VirtualSiteId = virtualSiteId;
            VirtualSiteIdHeader = MessageHeader.CreateHeader("VirtualSiteId", "http://www.vendor.example/fmaplatform/VirtualSiteId", virtualSiteId.ToString());
            this.log = log;
            this.computerSid = computerSid;
            SuspensionDuration = TimeSpan.FromMinutes(5);
            IsThisServiceTrusted = isThisServiceTrusted;
        }

        /// <summary>
        /// A function that determines whether the calling service is trusted.
        /// </summary>
        public Func<bool> IsThisServiceTrusted
        {
            get;
        }

        /// <summary>
        /// The Uid of the service group we are connected to.
        /// </summary>
        public Guid ServiceGroupUid
        {
            get; private set;
        }

        /// <summary>
        /// This site id is the GUID of the tenant (virtual site).
        /// </summary>
        public Guid VirtualSiteId { get; }

        /// <summary>
        /// The Service Discovery service to use.
        /// </summary>
        public IServiceDiscovery ServiceDiscovery
        {
            get;
            private set;
        }

        /// <summary>
        /// The VirtualSiteId header added to each outbound message
        /// </summary>
        public MessageHeader VirtualSiteIdHeader 
        { 
            get; 
        }

        /// <summary>
        /// The module type of this instance of Inter Service Manager.
        /// </summary>
        /// <remarks>
        /// This is a ISM.Legacy instance.
        /// </remarks>
        public InterServiceManagerType IsmType => InterServiceManagerType.IsmLegacy;

        /// <summary>
        /// The SDK binding used for communication.
        /// </summary>
        /// <remarks>
        /// This is ISM.Legacy, so it will always be SdkBinding.WSHttp.
        /// </remarks>
        public SdkBinding SdkBinding => SdkBinding.WSHttp;

        /// <summary>
        /// How often we will refersh our cache.
        /// Defaults to 2 minutes.
        /// </summary>
        public TimeSpan RefreshPeriod
        {
            get
            {
                return refreshPeriod;
            }
            set
            {
                this.log.TraceEntryExit("InterServiceManager.set_RefreshPeriod value:{0}", value);
                refreshPeriod = value;
                // A zero period makes the timer one-shot. OnRefresh re-arms it after each run.
                this.refreshTimer?.Change(refreshPeriod, TimeSpan.FromSeconds(0));
            }
        }

        /// <summary>
        /// How long should we suspend attempts to communicate with a machine after it has failed once.
        /// Defaults to 5 minutes.
        /// </summary>
        public TimeSpan SuspensionDuration { get; set; }

        /// <summary>
        /// Gets the complete list of all service instances that have registered.
        /// </summary>
        public IEnumerable<ServiceInstance> RegisteredServiceInstances
        {
            get
            {
                lock (this.cacheLock)
                {
                    return this.cachedServiceInstances.Select(csi => csi.ServiceInstance).ToList();
                }
            }
        }

        /// <summary>
        /// Gets the list all Site (machine) IP addresses from all service registrations that have registered.
        /// </summary>
        public IEnumerable<IPAddress> SiteIPAddresses
        {
            get
            {
                lock (this.cacheLock)
                {
                    return this.cachedSiteIPAddresses;
                }
            }
        }

        /// <summary>
        /// Gets the list of zones.
        /// </summary>
        public IEnumerable<Zone> Zones
        {
            get
            {
                lock (this.cacheLock)
                {
                    return this.cachedZones;
                }
            }
        }

        /// <summary>
        /// Address of primary zone.
        /// </summary>
        public Guid PrimaryZoneUid
        {
            get
            {
                lock (this.cacheLock)
                {
                    return cachedPrimaryZoneUid;
                }
            }
        }

        /// <summary>
        /// Address of local zone.
        /// </summary>
        public Guid LocalZoneUid
        {
            get
            {
                lock (this.cacheLock)
                {
                    return cachedlocalZoneUid;
                }
            }
        }


        /// <summary>
        /// Retrieves the zone of the zone controller with the given sid.
        /// </summary>
        /// <param name="controllerSid">sid of the zone controller.</param>
        /// <returns>The zone of the zone controller.</returns>
        public Guid GetZoneForController(string controllerSid)
        {
            lock (this.cacheLock)
            {
                // A sid that no zone lists as a controller maps to the primary zone. The
                // PrimaryZoneUid getter takes cacheLock again, which works because C# monitors are
                // reentrant.
                return this.cachedZones.FirstOrDefault(z => z.ControllerSids.Contains(controllerSid))?.Uid ?? this.PrimaryZoneUid;
            }
        }

        /// <summary>
        /// Gets the list of Edge Servers.
        /// </summary>
        /// <remarks>
        /// The first access turns on retrieval of the edge servers and refreshes the cache.
        /// </remarks>
        public IEnumerable<EdgeServer> EdgeServers
        {
            get
            {
                // Load the edge servers if this is the first time calling.
                if (!this.fetchEdgeServers)
                {
                    // The flag is set before the refresh so that RefreshCacheInternal fetches edge
                    // servers. It is cleared on failure so the next access tries again.
                    this.log.TraceMsg("EdgeServers: Calling RefreshCache");
                    this.fetchEdgeServers = true;
                    try
                    {
                        RefreshCache();
                    }
                    catch (Exception e)
                    {
                        this.fetchEdgeServers = false;
                        this.log.TraceErr("EdgeServers: Call to RefreshCache failed: {0}", e);
                        throw;
                    }
                }
                lock (this.cacheLock)
                {
                    // Until the first successful fetch this returns an empty list. The array is
                    // copied so callers cannot change the cache.
                    return (this.cachedEdgeServers ?? Array.Empty<EdgeServer>()).ToList();
                }
            }
        }

        /// <summary>
        /// true indicates that this object has been initialized.
        /// </summary>
        public bool Initialized
        {
            get; 
            private set;
        }

        /// <summary>
        /// Exposes the FmaLog property associated with the InterServiceManager object.
        /// </summary>
        public IFmaLog Logger => this.log;

        /// <summary>
        /// Gets the list of edge servers in the indicated zone.
        /// </summary>
        /// <param name="zoneUid">The Uid of the zone for which the data should be retrieved.</param>
        /// <returns>The list (possibly empty) of edge server data for the indicated zone.</returns>
        public IEnumerable<EdgeServer> GetEdgeServersInZone(Guid zoneUid)
        {
            return this.EdgeServers.Where(s => s.ZoneUid == zoneUid);
        }

        /// <summary>
        /// Retrieves the latest data from the Configuration Service and updates the local cache.
        /// <para></para>
        /// This method is automatically called (asynchronously) each time the <see cref="RefreshPeriod"/> elapses.
        /// However calling the method directly will refresh the ISM cache.
        /// </summary>
        /// <exception cref="NoServiceInstanceException">
        /// No instances of the configuration service were registered. 
        /// </exception>
        public void RefreshCache()
        {
            // Create the client if needed,
            lock (this.cacheLock)
            {
                // The client is created lazily under the cache lock, so concurrent refreshes share
                // one client. Terminate sets it to null, and the next refresh recreates it.
                if (this.ccsClient == null)
                {
                    this.ccsClient = new WcfClientBase<IConfigurationServiceApi>(this, this.ccsServiceFamily, log);
                }
            }
            // The remote call runs outside cacheLock. RefreshCacheInternal takes the lock only to
            // store its results.
            this.ccsClient.RegisteredCallAndRetry(this.RefreshCacheInternal);
        }

        private void OnRefresh(object state)
        {
            log.TraceEntryExit("InterServiceManager.OnRefresh enter");
            try
            {
                lock (this.cacheLock)
                {
                    // The timer can fire after Terminate has cleared Initialized. In that case the
                    // refresh is skipped.
                    if (!this.Initialized)
                    {
                        this.log.TraceErr("InterServiceManager.OnRefresh called before initialization");
                        return;
                    }
                }
                try
                {
                    this.RefreshCache();
                }
                catch (Exception e)
                {
                    this.log.TraceErr("InterServiceManager.OnRefresh RefreshCache failed: {0}", e);
                }
            }
            finally
            {
                // The timer has a zero period and fires once. It is re-armed here after every run,
                // even a failed one, using the currently configured RefreshPeriod.
                this.RefreshPeriod = this.refreshPeriod;
            }
        }

        private void PopulateCacheIfRequired()
        {
            log.TraceEntryExit("InterServiceManager.PopulateCacheIfRequired enter");
            // This is double-checked locking. The unlocked read keeps later calls from taking the
            // lock, and the second read stops a waiting thread from repeating a refresh that
            // another thread already did.
            if (!this.firstRefreshDone)
            {
                lock (this.firstRefreshLock)
                {
                    log.TraceMsg("InterServiceManager.PopulateCacheIfRequired lock acquired");
                    if (!this.firstRefreshDone)
                    {
                        try
                        {
                            // The flag is set before the refresh starts and cleared again if it
                            // throws. A failed first population is retried by the next caller.
                            this.firstRefreshDone = true;
                            this.RefreshCache();
                        }
                        catch (Exception e)
                        {
                            this.log.TraceMsg("InterServiceManager.PopulateCacheIfRequired RefreshCache failed: {0}", e);
                            this.firstRefreshDone = false;
                            throw;
                        }
                    }
                }
            }
            log.TraceEntryExit("InterServiceManager.PopulateCacheIfRequired exit");
        }

        /// <summary>
        /// Determines whether the service group uid reported by the Configuration Service has to be checked.
        /// </summary>
        /// <returns>Always true.</returns>
        public static bool CheckServiceGroupUid()
        {
            return true;
        }

        private void RefreshCacheInternal(IConfigurationServiceApi configServiceApi)
        {
            ServiceInstance[] serviceInstances;
            Zone[] zones;
            Guid primaryZoneUid;
            EdgeServer[] edgeServers = null;
            string[] interServiceAccountSids;
            string[] peerServiceAccountSids;
            IPAddress[] ipAddresses;
            try
            {
                // This check always runs, because CheckServiceGroupUid always returns true. A
                // Configuration Service from another service group aborts the refresh before any
                // data is read.
                if (this.checkServiceGroupUid)
                {
                    Guid remoteServiceGroupUid = configServiceApi.GetServiceGroupUid();
                    if (remoteServiceGroupUid != ServiceGroupUid)
                    {
                        this.log.TraceErr("InterServiceManager.RefreshCacheInternal: IncompatibleServiceGroupUidException ServiceGroupUid:{0} remoteServiceGroupUid:{1}", ServiceGroupUid, remoteServiceGroupUid);
                        throw new IncompatibleServiceGroupUidException(ServiceGroupUid, remoteServiceGroupUid);
                    }
                }

                serviceInstances =
                    this.ServiceDiscovery.GetServiceInstances(VirtualSiteId.ToString(),
                        null, null, null, null)?.ToArray();
                
                // A refresh that finds no instances fails instead of emptying the cache. The
                // previous cached values stay in place.
                if (serviceInstances == null || !serviceInstances.Any())
                {
                    this.log.TraceErr("InterServiceManager.RefreshCacheInternal: NoServiceInstanceException Address:{0}", ccsClient.CurrentServiceInstance.ServiceInstance.Address);
                    throw new NoServiceInstanceException(ccsClient.CurrentServiceInstance.ServiceInstance.Address);
                }

                zones = configServiceApi.GetZones();
                if (zones != null && zones.Any())
                {
                    this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrieved {0} zones.", zones.Length);
                    // First throws if no zone has IsPrimary set. The exception is rethrown by the
                    // catch below, so the whole refresh fails and the cache is not changed.
                    primaryZoneUid = zones.First(z => z.IsPrimary).Uid;
                    this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrieved PrimaryZoneUid {0}", primaryZoneUid);
                }
                else
                {
                    // No zones means an empty array and Guid.Empty as the primary zone. Local-zone
                    // lookups then resolve to Guid.Empty.
                    zones = Array.Empty<Zone>();
                    primaryZoneUid = Guid.Empty;
                }

                if (this.fetchEdgeServers)
                {
                    edgeServers = configServiceApi.GetEdgeServers();
                    if (edgeServers != null && edgeServers.Any())
                    {
                        this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrievedEdgeServers");
                        foreach (EdgeServer edgeServer in edgeServers)
                        {
                            this.log.TraceMsg("    {0}", edgeServer.Trace());
                        }
                    }
                    else
                    {
                        edgeServers = Array.Empty<EdgeServer>();
                    }
                }

                string[] serviceAccountSidsLocal =
                    serviceInstances.Select(serviceInstance => serviceInstance.ServiceAccountSid).ToArray();

                // This heuristic includes service accounts that do not have instances registered.
                // The idea is to handle a call from another, newly created service instance before it registers.
                interServiceAccountSids = configServiceApi.GetInterServiceAccountSids();
                peerServiceAccountSids = configServiceApi.GetPeerServiceAccountSids();
                // Add service accounts that have instances in registration 
                if (serviceAccountSidsLocal != null)
                {
                    // Registered instance accounts are unioned with the lists reported by the
                    // Configuration Service. Union also removes duplicate sids.
                    interServiceAccountSids = serviceAccountSidsLocal.Union(interServiceAccountSids).ToArray();
                    peerServiceAccountSids = serviceAccountSidsLocal.Union(peerServiceAccountSids).ToArray();
                }

                // RetrieveSiteIPAddresses reads RegisteredServiceInstances, which takes cacheLock
                // and sees the cached instances from before this refresh, not the ones just
                // fetched.
                ipAddresses = this.RetrieveSiteIPAddresses()?.ToArray();
                this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrievedServiceInstances");
                foreach (ServiceInstance serviceInstance in serviceInstances)
                {
                    this.log.TraceMsg("    {0}", serviceInstance.Trace());
                }
                this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrievedInterServiceAccountSids");
                foreach (string sid in interServiceAccountSids)
                {
                    this.log.TraceMsg("    {0}", sid);
                }
                this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrievedPeerServiceAccountSids");
                foreach (string sid in peerServiceAccountSids)
                {
                    this.log.TraceMsg("    {0}", sid);
                }
                this.log.TraceMsg("InterServiceManager.RefreshCacheInternal retrievedSiteIPAddresses");
                if (ipAddresses != null)
                {
                    foreach (IPAddress sid in ipAddresses)
                    {
                        this.log.TraceMsg("    {0}", sid);
                    }
                }
                else
                {
                    this.log.TraceMsg("    NONE");
                }
            }
            catch (Exception e)
            {
                this.log.TraceErr("InterServiceManager.RefreshCacheInternal: Refresh failed with error {0}", e.Message);
                throw;
            }

            // All values are gathered outside the lock and then swapped in together. Readers
            // therefore never see zones from one refresh mixed with instances from another.
            lock (this.cacheLock)
            {
                this.cachedPrimaryZoneUid = primaryZoneUid;
                this.cachedZones = zones;
                // This must run after cachedZones and cachedPrimaryZoneUid are assigned.
                // GetZoneForController reads the new zones, and it falls back to the primary zone
                // when no zone lists this computer as a controller.
                this.cachedlocalZoneUid = GetZoneForController(computerSid);
                // An instance that equals one already cached keeps its existing
                // CachedServiceInstance object, so its failure state survives the refresh. Only
                // newly seen instances get a fresh wrapper.
                this.cachedServiceInstances = serviceInstances?.Select(newServiceInstance =>
                    this.cachedServiceInstances?.FirstOrDefault(c => c.ServiceInstance.Equals(newServiceInstance))
                    ?? new CachedServiceInstance(newServiceInstance, InterServiceManagerType.IsmLegacy)).ToArray();
                this.cachedInterServiceAccountSids = interServiceAccountSids;
                this.cachedPeerServiceAccountSids = peerServiceAccountSids;
                this.cachedSiteIPAddresses = ipAddresses;
                // Edge servers are replaced only when fetching is turned on. Otherwise edgeServers
                // is still null, and the cached value is left as it was.
                if (this.fetchEdgeServers)
                {
                    this.cachedEdgeServers = edgeServers;
                }
            }
        }

        private IEnumerable<ServiceInstance> RetrieveCsServiceInstancesInternal()
        {
            lock (this.cacheLock)
            {
                if (this.ccsClient == null)
                {
                    this.ccsClient = new WcfClientBase<IConfigurationServiceApi>(this, this.ccsServiceFamily, log);
                }
            }

            return this.ccsClient.RegisteredCallAndRetry<ServiceInstance[]>(this.RetrieveInstances)
                .Where(service => service.InterfaceType == this.ccsServiceFamily.InterfaceType)
                .Where(service => service.ServiceType == this.ccsServiceFamily.ServiceTypeName)
                .Where(service => service.Version >= this.ccsServiceFamily.MinVersion)
                .Where(service => service.Version <= this.ccsServiceFamily.MaxVersion)
                .ToList();
        }

        private ServiceInstance[] RetrieveInstances(IConfigurationServiceApi configServiceApi)
        {
            if (this.checkServiceGroupUid)
            {
                Guid remoteServiceGroupUid = configServiceApi.GetServiceGroupUid();
                if (remoteServiceGroupUid != ServiceGroupUid)
                {
                    this.log.TraceErr("InterServiceManager.RetrieveInstances: IncompatibleServiceGroupUidException ServiceGroupUid:{0} remoteServiceGroupUid:{1}", ServiceGroupUid, remoteServiceGroupUid);
                    throw new IncompatibleServiceGroupUidException(ServiceGroupUid, remoteServiceGroupUid);
                }
            }

            var serviceInstances =
                this.ServiceDiscovery.GetServiceInstances(VirtualSiteId.ToString(),
                    null, null, null, null)?.ToArray();

            this.log.TraceMsg("InterServiceManager.RetrieveInstances retrievedServiceInstances");
            foreach (ServiceInstance serviceInstance in serviceInstances)
            {
                this.log.TraceMsg("    {0}", serviceInstance.Trace());
            }

            return serviceInstances;
        }

        /// <summary>
        /// Retrieves the latest list of CS instances.
        /// <para></para>
        /// This method is only needed by the Configuration Service and is not have a need when running
        /// in other services. 
        /// </summary>
        /// <returns>Collection of service instances, or nothing if the object has not been initialized.</returns>
        public IEnumerable<ServiceInstance> RetrieveCsServiceInstances()
        {
            log.TraceEntryExit("Enter:InterServiceManager.RetrieveCsServiceInstances");
            // Before initialization this returns an empty sequence instead of throwing, unlike
            // IsServiceTrusted.
            if (!this.Initialized)
            {
                return Enumerable.Empty<ServiceInstance>();
            }

            return this.RetrieveCsServiceInstancesInternal();
        }


        /// <summary>
        /// Retrieves the latest list of site IP addresses.
        /// If an address cannot be be resolved then it is omitted from the host entry for that computer.
        /// <para></para>
        /// This method is only needed by the Configuration Service and is not have a need when running
        /// in other services. 
        /// </summary>
        public IEnumerable<IPAddress> RetrieveSiteIPAddresses()
        {
            log.TraceEntryExit("Enter:InterServiceManager.RetrieveSiteIPAddresses");
            if (!this.Initialized)
            {
                return Enumerable.Empty<IPAddress>();
            }

            bool failed = false;
            // If any host fails to resolve, the flag makes later hosts return nothing. The method
            // then returns an empty result instead of a partial list.
            var siteIPAddresses = this.RegisteredServiceInstances.Select(s => new Uri(s.Address).DnsSafeHost).Distinct().SelectMany(a =>
            {
                if (failed)
                {
                    return Enumerable.Empty<IPAddress>();
                }
                try
                {
                    return Dns.GetHostAddresses(a);
                }
                catch (Exception e)
                {
                    this.log.TraceMsg("Could not resolve addresses for host {0}: {1}", a, e);
                    failed = true;
                    return Enumerable.Empty<IPAddress>();
                }
            });
            // The SelectMany is lazy, so no DNS call has run when failed is checked here. A
            // resolution failure during a later enumeration yields a partial sequence, not an
            // empty one.
            return failed ? Enumerable.Empty<IPAddress>() : siteIPAddresses;
        }

        /// <summary>
        /// Checks that a specified caller is trusted.  
        /// <para></para>
        /// Note that the call will not fail because a caller is not trusted but
        /// will return false.
        /// </summary>
        /// <param name="callerSid">caller computer Sid to check.</param>
        /// <returns> True if the callerSid is a trusted caller.
        /// False if not. </returns>
        /// <remarks>
        /// <exception cref="ArgumentException">
        /// <paramref name="callerSid"/> is null or Empty.
        /// </exception>
        /// <exception cref="InitializationException">
        /// The object has not been initialized or has been terminated.
        /// </exception>
        /// </remarks>
        public bool IsServiceTrusted(string callerSid)
        {
            log.TraceEntryExit("Enter:InterServiceManager.IsServiceTrusted callerSid:{0}", callerSid);
            if (string.IsNullOrEmpty(callerSid))
            {
                this.log.TraceErr("InterServiceManager.IsServiceTrusted called with null or empty sid.");
                throw new ArgumentException("sid must not be null or empty", nameof(callerSid));
            }
            if (!this.Initialized)
            {
                this.log.TraceErr("InterServiceManager.IsServiceTrusted called before being initialized.");
                throw new InitializationException();
            }
            return this.InternalIsSidTrusted(callerSid);
        }

        /// <summary>
        /// This method is used by the other datacenter components (non-CS) to check if a
        /// <paramref name="callerSid"/> represents a trusted peer.
        /// See <see cref="IsServiceTrusted"/>.
        /// </summary>
        /// <param name="callerSid">caller computer Sid to check.</param>
        /// <returns>True if the callerSid is a trusted peer.
        /// False if not. </returns>
        public bool IsPeerServiceTrusted(string callerSid)
        {
            return this.IsServiceTrusted(callerSid);
        }

        /// <summary>
        /// This method is used by the other datacenter components (non-CS) to check if a
        /// <paramref name="callerSid"/> represents a trusted internal service (within the datacenter).
        /// See <see cref="IsServiceTrusted"/>.
        /// </summary>
        /// <param name="callerSid">caller computer Sid to check.</param>
        /// <returns> True if the callerSid is a valid inter-service caller.
        /// False if not. </returns>
        public bool IsInterServiceTrusted(string callerSid)
        {
            return this.IsServiceTrusted(callerSid);
        }

        /// <summary>
        /// Checks if the machine that created this instance is registered. 
        /// </summary>
        /// <returns> True if the sid of the machine that created this instance is registered.
        /// False if it is not. </returns>
        public bool IsThisMachineRegistered()
        {
            this.log.TraceEntryExit("Enter:InterServiceManager.IsThisMachineRegistered computerSid:{0}", computerSid);
            if (!this.Initialized)
            {
                this.log.TraceErr("InterServiceManager.IsThisMachineRegistered called before being initialized.");
                throw new InitializationException();
            }
            // This machine's own sid is checked against the same account lists as callers, without
            // blacklisting.
            return this.InternalIsSidTrusted(computerSid, false);
        }



        /// <summary>
        /// Creates a a refrence counted WCF client for <typeparamref name="T"/>.
        /// The client should be bonded to the address pointed to by the first instance found
        /// matching the specified type and interface.
        /// </summary>
        /// <typeparam name="T">The type must be an interface marked with the ServiceContract and ServiceKnownType attributes.</typeparam>
        /// <param name="serviceTypeName">The service type to search for in the Configuration Service.</param>
        /// <param name="interfaceType">The interface type to search for in the Configuration Service.</param>
        /// <param name="minMajorVersion">The minimum acceptable version to search for in the Configuration Service.</param>
        /// <param name="maxMajorVersion">The maximum acceptable version to search for in the Configuration Service.</param>
        /// <returns>A created but unbound client.</returns>
        public WcfClientBase<T> GetClient<T>(string serviceTypeName, string interfaceType, int minMajorVersion, int maxMajorVersion) where T : class
        {
            if (string.IsNullOrEmpty(serviceTypeName))
            {
                throw new ArgumentException("serviceTypeName must not be null or empty", nameof(serviceTypeName));
            }
            if (string.IsNullOrEmpty(interfaceType))
            {
                throw new ArgumentException("interfaceType must not be null or empty", nameof(interfaceType));
            }
            // Equal minimum and maximum versions are allowed and select exactly one major version.
            if (maxMajorVersion < minMajorVersion)
            {
                throw new ArgumentException("maxMajorVersion must be equal or larger than minMajorVersion");
            }
            log.TraceEntryExit("Enter:InterServiceManager.GetClient T:{4} serviceTypeName:{0}, interfaceType:{1} minMajorVersion:{2} maxMajorVersion:{3}", serviceTypeName, interfaceType, minMajorVersion, maxMajorVersion, typeof(T));
            var family = new ServiceFamily(serviceTypeName, interfaceType, minMajorVersion, maxMajorVersion);
            return new WcfClientBase<T>(this, family, this.log);
        }

        /// <summary>
        /// Dispose this resource.
        /// </summary>
        public void Dispose()
        {
            if (this.refreshTimer != null)
            {
                this.refreshTimer.Dispose();
                this.refreshTimer = null;
            }
        }


        /// <summary>
        /// Gets use by to the <see cref="WcfClientBase{T}"/> to get the binding address to use for a physical machine.
        /// The ISM picks the best instance in this order:
        /// 1. The instance on this machine.
        /// 2. Instances in the local zone.
        /// 3. Instances in the primary zone, if it differs from the local zone.
        /// Instances that failed recently are skipped.
        /// </summary>
        /// <param name="serviceFamily">Service Family descriptor of service we are trying to talk to.</param>
        /// <returns> The <see cref="ServiceInstance"/> to use, or null if none is found. </returns>
        /// <exception cref="NoMatchingServiceInstanceException">
        /// no ServiceInstance matching the criteria is known
        /// </exception>
        public CachedServiceInstance GetPreferredServiceInstance(ServiceFamily serviceFamily)
        {
            log.TraceEntryExit("Enter:InterServiceManager.GetPreferredServiceInstance serviceFamily:{0}", serviceFamily.Trace());
            this.PopulateCacheIfRequired();

            lock (this.cacheLock)
            {                 
                var finalSelection = this.FilterAndSort(serviceFamily)
                    .FirstOrDefault();
                this.log.TraceMsg("InterServiceManager.GetPreferredServiceInstance preferredServiceInstance:{0}",
                    finalSelection != null ? finalSelection.Trace() : " none found");
                return finalSelection;
            }
        }

        /// <summary>
        /// Gets use by to the <see cref="WcfClientBase{T}"/> to get the binding addresses to use for a physical machine.
        /// This is used for resolver-services.
        /// The ISM should pick the best instance logging:
        /// 1. Get instances from within Local Zone.
        /// 2. Get instances from Primary Zone.
        /// </summary>
        /// <param name="serviceFamily">Service Family descriptor of service we are trying to talk to.</param>
        /// <returns> The <see cref="ServiceInstance"/> to use.
        /// If none are found blank collection is returned. </returns>
        public IEnumerable<CachedServiceInstance> GetPeerServiceInstances(ServiceFamily serviceFamily)
        {
            log.TraceEntryExit("Enter:InterServiceManager.GetAllServiceInstances serviceFamily:{0}", serviceFamily.Trace());
            this.PopulateCacheIfRequired();

            lock (this.cacheLock)
            {
                var allFinalSelection = this.Filter(serviceFamily).ToList();
                if (this.LocalZoneUid != this.PrimaryZoneUid)
                {
                    // When the local and primary zones differ, only instances in those two zones
                    // are kept. Each instance's zone is the zone that lists its service account
                    // sid as a controller, or the primary zone otherwise.
                    allFinalSelection = allFinalSelection.Where(si => new[] { this.LocalZoneUid, this.PrimaryZoneUid }.Contains(this.GetZoneForController(si))).ToList();
                }

                this.log.TraceMsg("InterServiceManager.GetAllServiceInstances filtered");
                foreach (CachedServiceInstance serviceInstance in allFinalSelection)
                {
                    this.log.TraceMsg("    {0}", serviceInstance.Trace());
                }

                return allFinalSelection;
            }
        }

        private Guid GetZoneForController(CachedServiceInstance cachedInstance)
        {
            return GetZoneForController(cachedInstance.ServiceInstance.ServiceAccountSid);
        }

        /// <summary>
        /// A sid is accepted if it is in either the peer list or the inter-service list. Both lists
        /// already include the service account sids of every registered instance.
        /// </summary>
        private bool IsSidInServiceAccounts(string sid)
        {
            lock(this.cacheLock)return this.cachedPeerServiceAccountSids.Contains(sid) || this.cachedInterServiceAccountSids.Contains(sid);
        }

        private bool InternalIsSidTrusted(string sid, bool canBlacklist = true)
        {
            this.log.TraceEntryExit("Enter:InterServiceManager.InternalIsSidTrusted sid:{0}", sid);

            // A sid seen for the first time gets DateTime.MinValue, which means not blacklisted.
            // MinValue plus the period is always in the past, so the first check goes on to the
            // lookup and, if needed, to a refresh.
            if (!this.untrustedMachines.ContainsKey(sid))
            {
                this.log.TraceEntryExit("InterServiceManager.InternalIsSidTrusted sid:{0} has not been encountered before. Assuming it's trusted.", sid);
                this.untrustedMachines[sid] = DateTime.MinValue;
            }

            // The period is DefaultBlackListPeriod seconds, so one second. After a failure at
            // 10:00:00.2, the next refresh attempt for the same sid can happen from 10:00:01.2 on.
            var blackListPeriod = new TimeSpan(0, 0, DefaultBlackListPeriod);
            // When canBlacklist is false the period is zero. Then an earlier failure never
            // short-circuits, and every untrusted result triggers a fresh RefreshCache.
            if (!canBlacklist)
            {
                // Checking this machine's own registration never blacklists it, so every negative
                // check refreshes again.
                blackListPeriod = new TimeSpan(0, 0, 0);
            }

            bool isTrusted = IsSidInServiceAccounts(sid);
            if (!isTrusted && (this.untrustedMachines[sid] + blackListPeriod) > DateTime.UtcNow)
            {
                this.log.TraceEntryExit("InterServiceManager.InternalIsSidTrusted sid:{0}. Sid is blacklisted for another {1}.", sid, this.untrustedMachines[sid] + blackListPeriod - DateTime.UtcNow);
                return false;
            }

            // The sid is not in either cached account list, but its blacklist window has passed.
            // The cache may be stale, so one synchronous refresh runs before the sid is rejected.
            if (!isTrusted)
            {
                // We never heard about this machine, let's refresh the cache
                // as maybe we do not have the latest information.
                try
                {
                    this.RefreshCache();
                    isTrusted = IsSidInServiceAccounts(sid);
                }
                catch (Exception e)
                {
                    this.log.TraceErr("InterServiceManager.InternalIsSidTrusted RefreshCache failed:{0}", e);
                    // A refresh failure counts as untrusted. The timestamp starts the blacklist
                    // window, so a failing Configuration Service is not called again for every
                    // request from this sid.
                    this.untrustedMachines[sid] = DateTime.UtcNow;
                    isTrusted = false;
                }
            }
            this.log.TraceEntryExit("InterServiceManager.InternalIsSidTrusted isTrusted:{0}", isTrusted);

            if (!isTrusted)
            {
                // Any negative result, whether from the lookup or from a failed refresh, stamps
                // the current time. Within the blacklist period after that, repeat checks for this
                // sid return false without calling the Configuration Service again.
                this.untrustedMachines[sid] = DateTime.UtcNow;
            }
            else if (this.untrustedMachines[sid] != DateTime.MinValue)
            {
                this.untrustedMachines[sid] = DateTime.MinValue;
            }

            return isTrusted;
        }

        private void InitializeInternal(IEnumerable<ServiceInstance> ccsServiceInstances, bool doExtractServiceGroupUid)
        {   
            log.TraceEntryExit("Enter:InterServiceManager.InitializeInternal");
            if (ccsServiceInstances == null)
            {
                this.log.TraceErr("InterServiceManager.InitializeInternal: NoSuitableServiceInstanceException ccsServiceInstances is null");
                throw new NoSuitableServiceInstanceException();
            }

            this.checkServiceGroupUid = CheckServiceGroupUid();

            IEnumerable<CachedServiceInstance> sortedServiceInstances =
                ccsServiceInstances
                .Where(service => service.InterfaceType == this.ccsServiceFamily.InterfaceType)
                .Where(service => service.ServiceType == this.ccsServiceFamily.ServiceTypeName)
                .Where(service => service.Version >= this.ccsServiceFamily.MinVersion)
                .Where(service => service.Version <= this.ccsServiceFamily.MaxVersion)
                .Select(service => new CachedServiceInstance(service, InterServiceManagerType.IsmLegacy));

            if (!sortedServiceInstances.Any())
            {
                this.log.TraceErr("InterServiceManager.InitializeInternal: NoSuitableServiceInstanceException ccsServiceInstances contains no suitable instance");
                throw new NoSuitableServiceInstanceException();
            }

            lock (this.cacheLock)
            {
                if (!this.Initialized)
                {
                    // Reset passes true, taking the group uid from the first suitable
                    // Configuration Service instance. Initialize passes false because it has
                    // already set the uid from its argument.
                    if (doExtractServiceGroupUid)
                    {
                        // Remember the service group Uid.
                        this.ServiceGroupUid = sortedServiceInstances.First().ServiceInstance.ServiceGroupUid;
                    }
                    
                    // If this is our first call to initialize we need to kick off our background refresh.
                    this.refreshTimer = new Timer(this.OnRefresh, null, RefreshPeriod,
                        TimeSpan.FromSeconds(0));
                    this.Initialized = true;
                }
                // The filtered sequence is lazy, and this evaluates it a second time after the Any
                // check above.
                this.cachedServiceInstances = sortedServiceInstances.ToArray();
            }
        }

        /// <summary>
        /// Initializes the Inter Service Manager by requesting a list of Configuration Service instances
        /// from Service Discovery and caching them.
        /// </summary>
        /// <param name="serviceGroupUid">
        /// The ServiceGroupUid.
        /// </param>
        /// <param name="serviceDiscovery">
        /// The service discovery functionality that allows retrieval of (remote) service instances
        /// implementing the Configuration Service service and interface types.
        /// </param>
        /// <exception cref="NoSuitableServiceInstanceException">
        /// No instance of CS could be retrieved
        /// </exception>
        public void Initialize(Guid serviceGroupUid, IServiceDiscovery serviceDiscovery)
        {
            this.ServiceDiscovery = serviceDiscovery ?? throw new ArgumentNullException(nameof(serviceDiscovery));
            
            var serviceInstances =
                this.ServiceDiscovery.GetServiceInstances(
                        VirtualSiteId.ToString(),
                        "Config",
                        null,
                        "InterService",
                        2)
                    ?.ToArray();
            
            if (serviceInstances == null)
            {
                this.log.TraceErr("InterServiceManager.Initialize: NoSuitableServiceInstanceException serviceInstances is null");
                throw new NoSuitableServiceInstanceException();
            }

            if (!serviceInstances.Any())
            {
                this.log.TraceErr("InterServiceManager.Initialize: NoSuitableServiceInstanceException serviceInstances is empty");
                throw new NoSuitableServiceInstanceException();
            }

            lock (this.cacheLock)
            {
                // A second Initialize on an object that is already initialized is ignored. The new
                // service group uid and discovery results are discarded, but ServiceDiscovery has
                // already been replaced.
                if (!this.Initialized)
                {
                    this.ServiceGroupUid = serviceGroupUid;

                    foreach (ServiceInstance serviceInstance in serviceInstances)
                    {
                        // The discovery query has already selected these instances. Stamping the
                        // family fields makes them pass the Configuration Service family filter in
                        // InitializeInternal.
                        serviceInstance.InterfaceType = "InterService";
                        serviceInstance.ServiceType = "Config";
                        serviceInstance.Version = 2;
                    }

                    InitializeInternal(serviceInstances, false);
                }
            }
        }

        /// <summary>
        /// Terminates this <see cref="InterServiceManager"/> instance.
        /// This will also kill any associated <see cref="WcfClientBase{T}"/> an rendering them inoperable.
        /// This is a NOOP if an instance has not been initialized.
        /// </summary>
        public void Terminate()
        {
            // The lock order is firstRefreshLock, then cacheLock, the same order as a first
            // population that refreshes inside firstRefreshLock. This keeps termination from
            // interleaving with a first refresh in progress.
            lock (this.firstRefreshLock)
            {
                lock (this.cacheLock) // guard ccsClient access
                {
                    if (this.refreshTimer != null)
                    {
                        this.refreshTimer.Dispose();
                        this.refreshTimer = null;
                    }
                    // The instance cache is set to null, not emptied. Readers such as
                    // RegisteredServiceInstances would fail until Initialize or Reset replaces it.
                    this.cachedServiceInstances = null;
                    this.cachedInterServiceAccountSids = Array.Empty<string>();
                    this.cachedPeerServiceAccountSids = Array.Empty<string>();
                    this.ccsClient = null;
                    this.firstRefreshDone = false;
                    this.Initialized = false;
                }
            }
        }

        /// <summary>
        /// Resets the list of Configuration Service instances
        /// from Service Discovery and then reinitializes (refreshes cache from) the Configuration Service.
        /// The ServiceGroupUid is taken from the first suitable Configuration Service instance.
        /// </summary>
        /// <param name="serviceDiscovery">
        /// The service discovery functionality that allows retrieval of (remote) service instances
        /// implementing the Configuration Service service and interface types.
        /// </param>
        /// <returns>
        /// The list of successfully initialized Configuration Service instances.
        /// </returns>
        /// <exception cref="NoSuitableServiceInstanceException">
        /// No instance of CS could be retrieved
        /// </exception>
        public IEnumerable<ServiceInstance> Reset(IServiceDiscovery serviceDiscovery)
        {
            this.log.TraceEntryExit("Enter:InterServiceManager.Reset");
            this.ServiceDiscovery = serviceDiscovery ?? throw new ArgumentNullException(nameof(serviceDiscovery));
            // Terminate runs first so that InitializeInternal sees Initialized as false. That
            // re-reads the group uid and starts a new timer.
            this.Terminate();
            var serviceInstances =
                this.ServiceDiscovery.GetServiceInstances(
                    VirtualSiteId.ToString(),
                        "Config",
                        null,
                        "InterService",
                        2)?.ToArray();

            if (serviceInstances == null)
            {
                this.log.TraceErr("InterServiceManager.Reset: NoSuitableServiceInstanceException serviceInstances is null");
                throw new NoSuitableServiceInstanceException();
            }

            if (!serviceInstances.Any())
            {
                this.log.TraceErr("InterServiceManager.Reset: NoSuitableServiceInstanceException serviceInstances is empty");
                throw new NoSuitableServiceInstanceException();
            }

            lock (this.cacheLock)
            {
                
                this.InitializeInternal(serviceInstances, true);
                // Make a quick call to CS to verify that it initialized correctly.
                this.RefreshCache();
                return this.Filter(this.ccsServiceFamily).Select(s => s.ServiceInstance).ToList();
            }
        }
        /// <summary>
        /// An enumeration encapsulating filtering and sorting for active candidates.
        /// </summary>
        /// <param name="family"></param>
        /// <returns></returns>
        private IEnumerable<CachedServiceInstance> FilterAndSort(ServiceFamily family)
        {
            lock (this.cacheLock)
            {
                var cachedServicesFiltered = this.cachedServiceInstances
                    .Where(service => service.ServiceInstance.InterfaceType == family.InterfaceType)
                    .Where(service => service.ServiceInstance.ServiceType == family.ServiceTypeName)
                    .Where(service => service.ServiceInstance.Version >= family.MinVersion)
                    .Where(service => service.ServiceInstance.Version <= family.MaxVersion);
                var sortedCachedServices = FilterActiveInstances(cachedServicesFiltered, family).ToList();

                // Preference order is: the instance whose account sid is this computer, then
                // local-zone instances, then, if the primary zone differs, primary-zone instances.
                // Instances in any other zone are never returned.
                var me = sortedCachedServices.FirstOrDefault(s => s.ServiceInstance.ServiceAccountSid == computerSid);
                var others = sortedCachedServices
                    .Where(s => this.GetZoneForController(s) == this.cachedlocalZoneUid).ToList();

                var sorted = new List<CachedServiceInstance>();
                if (me != null)
                {
                    // This removes the local instance from the local-zone list so it is not listed
                    // twice.
                    others.Remove(me);
                    sorted.Add(me);
                }

                sorted.AddRange(others);

                // Only apply the primary zone preference if the local zone is not the primary zone.
                if (this.cachedlocalZoneUid != this.cachedPrimaryZoneUid)
                {
                    sorted.AddRange(
                        sortedCachedServices.Where(s => this.GetZoneForController(s) == this.cachedPrimaryZoneUid));
                }

                return sorted.ToArray();
            }
        }

        /// <summary>
        /// Enumerates and filters the input to only show values that are active.
        /// </summary>
        /// <param name="serviceInstances">The input.</param>
        /// <param name="family"></param>
        /// <returns></returns>
        /// <exception cref="NoMatchingServiceInstanceException">
        /// Raised if no matching instances are found.
        /// </exception>
        /// <exception cref="AllMatchingServiceInstancesFailedException">
        /// Raised if matching instances exist, but all of them failed recently.
        /// </exception>
        private IEnumerable<CachedServiceInstance> FilterActiveInstances(IEnumerable<CachedServiceInstance> serviceInstances, ServiceFamily family)
        {
            var serviceInstancesList = serviceInstances.ToList();

            // No instance matches the family, so the cached list is logged to help diagnose a type
            // or version mismatch.
            if (!serviceInstancesList.Any())
                // Nothing really was found, we can't speak to such instances.
            {
                this.log.TraceMsg("InterServiceManager.FilterActiveInstances cachedServiceInstances");
                foreach (CachedServiceInstance serviceInstance in this.cachedServiceInstances)
                {
                    this.log.TraceMsg("    {0}", serviceInstance.Trace());
                }
                this.log.TraceErr("InterServiceManager.FilterActiveInstances: NoMatchingServiceInstance for {0}. Check that the service type, interface type and version match.", family.Trace());
                throw new NoMatchingServiceInstanceException();
            }

            // An instance is usable once FailureTime plus SuspensionDuration has passed. For
            // example, with a failure at 10:00 and the default 5 minutes, it is skipped until just
            // after 10:05. The oldest failures sort first.
            var nonFailures = serviceInstancesList.Where(
                    // In the case of a failure, the service won't be considered until SuspensionDuration has passed.
                    service => service.FailureTime + this.SuspensionDuration < DateTime.UtcNow)
                .OrderBy(service => service.FailureTime).ToList();

            if (!nonFailures.Any())
                // Matching instances exist, but all of them failed recently.
            {
                this.log.TraceMsg("InterServiceManager.FilterActiveInstances cachedServiceInstances");
                foreach (CachedServiceInstance serviceInstance in this.cachedServiceInstances)
                {
                    this.log.TraceMsg("    {0}", serviceInstance.Trace());
                }
                this.log.TraceErr("InterServiceManager.FilterActiveInstances: AllMatchingServiceInstancesFailedException for {0}. Check that the service type, interface type and version match.", family.Trace());

                // When every match is suspended, failure state is reset on all cached instances,
                // not just on the matches. The next call can then try them again, but this call
                // still throws.
                foreach (CachedServiceInstance instance in this.cachedServiceInstances)
                {
                    instance.Reset();
                }

                throw new AllMatchingServiceInstancesFailedException();
            }

            return nonFailures;
        }


        /// <summary>
        /// The filtered result is materialized into an array under the lock. Callers can enumerate
        /// it many times after the lock is released and still see one snapshot.
        /// </summary>
        private IEnumerable<CachedServiceInstance> Filter(ServiceFamily family)
        {
            // Only lock long enough to take a snapshot.
            // Also since we need to iterate over this multiple times, there is no point in having multiple enumerates.
            lock (this.cacheLock)
            {
                return this.cachedServiceInstances.Where(
                        service => service.ServiceInstance.InterfaceType == family.InterfaceType &&
                                   service.ServiceInstance.ServiceType == family.ServiceTypeName
                                   &&
                                   service.ServiceInstance.Version >= family.MinVersion
                                   && service.ServiceInstance.Version <= family.MaxVersion)
                    .ToArray();
            }
        }
    }
}
