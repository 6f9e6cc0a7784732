namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Obrotro.Diagnostics.Tracing;
    using ServiceCommon.Settings;
    using Utilities;
    using Utilities.Service;
    using IInterServiceManager = InterServiceManager.IInterServiceManager;
    using ServiceInstance = InterServiceManager.Types.ServiceInstance;
    
    /// <summary>
    /// Handles the registration of service endpoints with different service registry backends
    /// </summary>
    public sealed class ServiceRegistration : IDisposable
    {
        /// <summary>
        /// Indicates whether or not the service registration feature is toggled through registry keys or fallback configurations
        /// </summary>
        private static bool? _isFeatureEnabled;
        
        /// <summary>
        /// Lock object to support concurrent access
        /// </summary>
        private readonly object _lock = new object();
        
        /// <summary>
        /// Store information about virtual sites that are registered with each service registry backend.
        /// The information is stored in a dictionary indexed by the backend name for future lookup.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<RegistrationResult>> _registeredVirtualSiteIds;
        
        /// <summary>
        /// Lock objects per backend 
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _virtualSiteIdLocks;
        
        /// <summary>
        /// Callback that invokes InterServiceManager platform (ISM) to get service endpoints provided by this site
        /// </summary>
        private readonly Func<ServiceInstance[]> _getServiceEndpoints;
        
        /// <summary>
        /// Callback to get the list of virtual sites that are currently hosted by this site 
        /// </summary>
        private readonly Func<string[]> _getVirtualSiteIds;
        
        /// <summary>
        /// Timers that run heartbeat events
        /// </summary>
        private readonly List<Timer> _timers;
        
        /// <summary>
        /// Service registry backend for which to publish service endpoints
        /// </summary>
        private readonly List<IServiceRegistrationBackend> _backends;

        /// <summary>
        /// Indicates whether the IServiceRegistrationBackend backend has been disposed or not
        /// </summary>
        private volatile bool _disposed;

        /// <param name="getServiceEndpoints">
        /// Callback used to get service endpoints provided by a FMA service node.
        /// This is typically be exposed by an InterServiceManager instance
        /// </param>
        /// <param name="getVirtualSiteIds">
        /// Callback used to get the list of virtual site ids that are currently hosted
        /// by this FMA service node
        /// </param>
        public ServiceRegistration(IEnumerable<IServiceRegistrationBackend> backends,
            Func<ServiceInstance[]> getServiceEndpoints,
            Func<string[]> getVirtualSiteIds)
        {
            // Each check overwrites the previous one, so when several arguments are null only the
            // last one found (getVirtualSiteIds before getServiceEndpoints before backends) is
            // traced and thrown.
            Exception exception = null;
            if (backends == null)
            {
                exception = new ArgumentNullException(nameof(backends), "No service registration backends were specified");
            }
            if (getServiceEndpoints == null)
            {
                exception = new ArgumentNullException(nameof(getServiceEndpoints), "No service endpoints were specified");
            }
            if (getVirtualSiteIds == null)
            {
                exception = new ArgumentNullException(nameof(getVirtualSiteIds), "No callback to fetch virtual sites was specified");
            }
            
            if (exception != null)
            {
                TraceModule<SplunkTraceModuleInstaller>.TraceError(new TC {{"*Event"},
                    {"ServiceName", VirtualSiteManager.ServiceName},
                    {"Exception", exception.Message}}, "ServiceRegistration cannot be initialized with null parameters");
                throw exception;
            }
            
            // The backends are copied to a list here, so a lazily evaluated sequence is enumerated
            // only once and later changes to the caller's collection are not seen.
            _backends = backends.ToList();
            _getServiceEndpoints = getServiceEndpoints;
            _getVirtualSiteIds = getVirtualSiteIds;
            _registeredVirtualSiteIds = new ConcurrentDictionary<string, List<RegistrationResult>>();
            _virtualSiteIdLocks = new ConcurrentDictionary<string, object>();
            _timers = new List<Timer>();
            TraceModule<SplunkTraceModuleInstaller>.TraceInformation(new TC {{"*Event"},
                {"ServiceName", VirtualSiteManager.ServiceName},
                {"Backends", string.Join(",", _backends.Select(o=> o.Name))}}, 
            "ServiceRegistration initialized");
        }
        
        /// <summary>
        /// Returns number of registered service endpoints across all backends
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Returns a computed value"), 
         SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "Result returned to put debug breakpoints")]
        public int RegisteredCount => RegisteredVirtualSiteIds.Count();

        /// <summary>
        /// Virtual site ids that were registered with all service backends
        /// </summary>
        public IEnumerable<string> RegisteredVirtualSiteIds
        {
            // This is the intersection across backends: a site counts as registered only if every
            // backend holds a successful registration for it. With no backends started (before
            // Start or after Stop) the result is empty. Example: backend A has {s1, s2} and
            // backend B has {s2, s3}, so the result is {s2}.
            get
            {
                // Get the intersection of virtual site ids that were registered with all backends
                List<string> registered = _registeredVirtualSiteIds.Any()
                    ? _registeredVirtualSiteIds.First().Value.Select(o => o.VirtualSiteId).ToList() 
                    : new List<string>();
                
                // The first backend seeds the list, so it is skipped here. The intersection is
                // ordinal and case-sensitive, unlike the case-insensitive matching used in
                // OnHeartbeat.
                foreach (string key in _registeredVirtualSiteIds.Keys.Skip(1))
                {
                    registered = registered.Intersect(_registeredVirtualSiteIds[key].Select(o => o.VirtualSiteId)).ToList();
                }

                return registered;
            }
        }

        /// <summary>
        /// Returns whether or not the FMA service registration feature is enabled
        /// </summary>
        public static bool IsFeatureEnabled()
        {
            // The result is cached for the life of the process. A change to the settings or to the
            // registry value after the first call is not picked up until restart.
            if (_isFeatureEnabled.HasValue)
            {
                return _isFeatureEnabled.Value;
            }
            
            bool isFeatureEnabled = false;
            List<IServiceRegistrySettings> serviceRegistrySettings = ServiceRegistrySettings.Get().ToList();
            // When any settings exist they decide alone, and the registry value is not consulted.
            // The feature is on if at least one settings entry is enabled.
            if (serviceRegistrySettings.Any())
            {
                isFeatureEnabled = serviceRegistrySettings.Any(o=>o.Enabled);
                TraceModule<SplunkTraceModuleInstaller>.TraceInformation(new TC {{"*Event"}, {"ServiceName", VirtualSiteManager.ServiceName}, {"ServiceRegistration", isFeatureEnabled.ToString(System.Globalization.CultureInfo.CurrentCulture)}}, 
                    isFeatureEnabled ? "ServiceRegistration feature toggle is enabled" : "ServiceRegistration feature toggle is disabled");
            }
            else
            {
                // Without settings, the feature toggle is read from the registry
                try
                {
                    using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServiceRegistryConstants.ConfigKey))
                    {
                        if (regKey != null)
                        {
                            // A missing value defaults to 0, which means disabled. A value that is
                            // not a DWORD makes the cast throw, which is reported as an internal
                            // error below.
                            var regValue = (int) regKey.GetValue(ServiceRegistryConstants.FmaServiceRegistrationFeatureValue, 0);
                            isFeatureEnabled = (regValue == 1);
                        }
                    }
                    
                    TraceModule<SplunkTraceModuleInstaller>.TraceInformation(new TC {{"*Event"}, {"ServiceName", VirtualSiteManager.ServiceName}, {"ServiceRegistration", isFeatureEnabled.ToString(System.Globalization.CultureInfo.CurrentCulture)}},
                        isFeatureEnabled
                            ? "ServiceRegistration feature toggle is enabled in registry"
                            : "ServiceRegistration feature toggle is disabled in registry");
                }
                catch (Exception ex)
                {
                    TraceModule<SplunkTraceModuleInstaller>.TraceError(new TC
                    {
                        {"*Event"},
                        {"ServiceName", VirtualSiteManager.ServiceName},
                        {"Exception", ex.Message}
                    },
                    "ServiceRegistration feature is disabled. Error reading '{0}' value from registry key '{1}'",
                    ServiceRegistryConstants.FmaServiceRegistrationFeatureValue, ServiceRegistryConstants.ConfigKey);

                    // A failure here is not cached, so the next call reads the registry again.
                    throw new ServiceRegistrationInternalErrorException(ex.Message);
                }
            }
            
            _isFeatureEnabled = isFeatureEnabled;
            return isFeatureEnabled;
        }

        /// <summary>
        /// Starts up the service registration component
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                Log.TraceEntryExit("ServiceRegistration.Start: Starting service registration");
                // Calling Start again restarts: existing timers are stopped and current
                // registrations are de-registered before fresh state is built.
                if (_timers.Any())
                {
                    Stop();
                }

                // Start a heartbeat timer to handle registration for each service backend
                foreach (IServiceRegistrationBackend backend in _backends)
                {
                    // The lock and the result list must exist before the timer is created. The
                    // first tick fires after 1 second and looks both up by backend name.
                    _virtualSiteIdLocks[backend.Name] = new object();
                    _registeredVirtualSiteIds[backend.Name] = new List<RegistrationResult>();
                    _timers.Add(CreateHeartbeatTimer(backend));
                }
            }
        }

        /// <summary>
        /// Stops the service registration component
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                Log.TraceEntryExit("ServiceRegistration.Start: Stopping service registration");
                foreach (Timer timer in _timers)
                {
                    // Dispose does not wait for a callback that is already running, so OnHeartbeat
                    // may still hold the backend lock; de-registration below waits for that lock.
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    timer.Dispose();
                }

                // Do not de-register service registry backends until all threads have stopped execution
                foreach (IServiceRegistrationBackend backend in _backends)
                {
                    try
                    {
                        // A snapshot is taken before clearing, so DeRegister receives the
                        // registrations while the shared list is emptied. A failure on one backend
                        // is logged and does not stop the others.
                        List<RegistrationResult> registrationResults;
                        lock (_virtualSiteIdLocks[backend.Name])
                        {
                            registrationResults = _registeredVirtualSiteIds[backend.Name].ToList();
                            _registeredVirtualSiteIds[backend.Name].Clear();
                        }
                        backend.DeRegister(registrationResults);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("ServiceRegistration.Stop: Failed to stop backend '{0}' cleanly. Unexpected exception: {1}", backend.Name, ex);
                    }
                }

                _timers.Clear();
                _virtualSiteIdLocks.Clear();
                _registeredVirtualSiteIds.Clear();
            }
        }

        /// <summary>
        /// Stops service registration and disposes the service registration backends
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Creates a timer object that periodically receives heartbeat events with a configured frequency.
        /// A heartbeat event is used to create new, or renew existing service registrations.
        /// </summary>
        /// <param name="backend">Service registration backend for which to create a new heartbeat timer instance</param>
        /// <returns>A timer object that periodically receives heartbeat events with a configured frequency</returns>
        private Timer CreateHeartbeatTimer(IServiceRegistrationBackend backend)
        {
            // The renewal period is the TTL minus 30 seconds, leaving time for network retries so
            // the entry is renewed before it expires. Example: a 5-minute TTL gives 300 - 30 = 270
            // s, so 270000 ms. A TTL of 30 seconds or less (0 minutes) is used without reduction.
            int ttlInSeconds = backend.Settings.TtlInMinutes * 60;
            
            // Time allocated to allow network retries, etc. This should typically be the negotiation timeout of NetTcpBinding.
            // Realistically, it should never have to be higher than 15 seconds. We should also make sure we do not dip below zero.
            if (ttlInSeconds - 30 > 0)
            {
                ttlInSeconds -= 30;
            }
            
            int ttlInMilliseconds = ttlInSeconds * 1000;
            // The first heartbeat runs 1 second after creation, so registration starts almost
            // immediately instead of waiting a full period.
            return new Timer(OnHeartbeat, backend, 1000, ttlInMilliseconds);
        }
        
        /// <summary>
        /// Periodic heartbeat callback for a service registry backend
        /// </summary>
        private void OnHeartbeat(object param)
        {
            var backend = param as IServiceRegistrationBackend;
            
            object locker;
            if (!_virtualSiteIdLocks.TryGetValue(backend.Name, out locker))
            {
                return;
            }
            // TryEnter is non-blocking. If the previous tick for this backend is still running,
            // this tick is skipped rather than queued, so ticks for one backend never overlap.
            if (Monitor.TryEnter(locker))
            {
                try
                {
                    // Get the list of virtual sites that have already been registered as service endpoints
                    List<RegistrationResult> registrationResults = _registeredVirtualSiteIds[backend.Name];

                    // Get the list of virtual sites that are currently hosted by this site
                    string[] currentVirtualSiteIds = _getVirtualSiteIds();
                    
                    // Get the list of virtual sites that have been registered but are no longer hosted by this site. 
                    // This will typically happen if the site admin states that a set of sites aren't hosted by this FMA site anymore.
                    // In this scenario, we just no longer attempt to renew existing registrations for those service instances and let
                    // the TTL run out, leading to service instances being automatically cleaned up.
                    List<string> newVirtualSiteIds = currentVirtualSiteIds.Except(registrationResults.Select(o=>o.VirtualSiteId)).ToList();
                    // Sites no longer hosted are dropped from the local list only. They are not
                    // de-registered at the registry but are left for their TTL to expire.
                    List<string> sitesToBeDeRegistered = new List<string>();
                    IList<RegistrationResult> newRegistrationResults = null;
                    foreach (RegistrationResult registrationResult in registrationResults)
                    {
                        // Contains is case-sensitive here, while the removal below matches
                        // ignoring case.
                        if (!currentVirtualSiteIds.Contains(registrationResult.VirtualSiteId))
                        {
                            // The service endpoint registration list will no longer be updated for virtual sites that are no longer hosted by this site.
                            // The registration TTL will eventually run out and service endpoints will be cleaned by the service registry
                            sitesToBeDeRegistered.Add(registrationResult.VirtualSiteId);
                        }
                    }
                    
                    foreach (var virtualSiteId in sitesToBeDeRegistered)
                    {
                        RegistrationResult registrationResult = registrationResults.FirstOrDefault(o => 
                            o.VirtualSiteId.Equals(virtualSiteId, StringComparison.OrdinalIgnoreCase));
                        if (registrationResult != null)
                        {
                            registrationResults.Remove(registrationResult);
                            TraceModule<SplunkTraceModuleInstaller>.TraceInformation(new TC
                            {
                                {"*Event"},
                                {"ServiceName", VirtualSiteManager.ServiceName},
                                {"VirtualSiteId", virtualSiteId}
                            }, 
                            "Do not renew service endpoint for inactive virtual site");
                        }
                    }
                    
                    // Renew TTL for service endpoints that are currently registered
                    if (registrationResults.Any())
                    {
                        Log.TraceMsg("{0} - Renewing service endpoints for '{1}' existing registered virtual sites", VirtualSiteManager.ServiceName, registrationResults.Count);
                        // The list is mutated inside this loop, but the enumeration is over the
                        // result list returned by SendHeartBeat, not over registrationResults.
                        foreach (RenewalResult renewalResult in backend.SendHeartBeat(registrationResults))
                        {
                            if (renewalResult.Status != Status.Success)
                            {
                                // Something went wrong with renewing the TTL. We should re-register the virtual site.
                                RegistrationResult registrationResult = registrationResults.FirstOrDefault(o => o.VirtualSiteId.Equals(renewalResult.VirtualSiteId, StringComparison.OrdinalIgnoreCase));
                                if (registrationResult != null)
                                {
                                    registrationResults.Remove(registrationResult);
                                }
                                
                                TraceModule<SplunkTraceModuleInstaller>.TraceWarning(new TC
                                    {
                                        {"*Event"},
                                        {"ServiceName", VirtualSiteManager.ServiceName},
                                        {"VirtualSiteId", renewalResult.VirtualSiteId}
                                    }, 
                                    "Queue up failed service endpoint renewal for future re-registrations");
                                // A failed renewal is dropped and queued for re-registration in
                                // this same tick. Duplicates with new sites are removed before
                                // Register.
                                newVirtualSiteIds.Add(renewalResult.VirtualSiteId);
                            }
                            else
                            {
                                TraceModule<SplunkTraceModuleInstaller>.TraceInformation(new TC
                                    {
                                        {"*Event"},
                                        {"ServiceName", VirtualSiteManager.ServiceName},
                                        {"VirtualSiteId", renewalResult.VirtualSiteId}
                                    }, 
                                    "Renewed service endpoint for virtual site");
                            }
                        }
                    }

                    // Register new virtual sites as service endpoints
                    if (newVirtualSiteIds.Any())
                    {
                        newVirtualSiteIds = newVirtualSiteIds.Distinct().ToList();
                        Log.TraceMsg("{0} - Registering service endpoints for '{1}' new virtual sites", VirtualSiteManager.ServiceName, newVirtualSiteIds.Count);
                        // Endpoints are fetched fresh on each registration pass, so newly
                        // published endpoints are included.
                        newRegistrationResults = backend.Register(newVirtualSiteIds, _getServiceEndpoints());
                    }

                    if (newRegistrationResults != null)
                    {
                        foreach (RegistrationResult newRegistrationResult in newRegistrationResults)
                        {
                            if (newRegistrationResult.Status == Status.Success)
                            {
                                // Only successful registrations are kept. Sites that failed are
                                // not in the list, so the next tick treats them as new and retries
                                // them.
                                registrationResults.Add(newRegistrationResult);
                                TraceModule<SplunkTraceModuleInstaller>.TraceInformation(new TC
                                    {
                                        {"*Event"},
                                        {"ServiceName", VirtualSiteManager.ServiceName},
                                        {"VirtualSiteId", newRegistrationResult.VirtualSiteId}
                                    }, 
                                    "Registered service endpoints for new virtual site");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // All errors are swallowed so the timer keeps firing. Sites left unregistered
                    // are retried on a later tick.
                    Log.TraceErr("ServiceRegistration.OnHeartbeat: Unexpected exception: {0}", ex);
                }
                finally
                {
                    Monitor.Exit(locker);
                }
            }
            else
            {
                Log.TraceMsg("ServiceRegistration.OnHeartbeat: Update thread for service registration backend '{0}' is still running, skipping run", backend.Name);
            }
        }
        
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Stop de-registers before the backends are disposed, because DeRegister needs
                    // a live backend.
                    Stop();
                    foreach (IServiceRegistrationBackend backend in _backends)
                    {
                        backend.Dispose();
                    }
                }
                // The flag is set even when disposing is false, so a second Dispose call does
                // nothing.
                _disposed = true;
            }
        }
    }
}
