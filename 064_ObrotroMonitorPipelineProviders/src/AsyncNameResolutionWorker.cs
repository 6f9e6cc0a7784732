using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Repository;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// IP lookup information
    /// </summary>
    public class AsyncNameResolutionWorker : MonitorWorker
    {
        /// <summary>
        /// value that will be set by database to indicate that it needs lookup 
        /// </summary>
        private const string DbUnresolved = "Unresolved";

        /// <summary>
        /// Age in seconds of the connection records that are looked at
        /// </summary>
        private const double windowPeriod = 300d;

        /// <summary>
        /// Maximum number of connection records processed per run
        /// </summary>
        private const int maxRecords = 1000;

        /// <summary>
        /// Span the timer will fire on. Default 5 min.
        /// </summary>
        protected TimeSpan _defaultTimeSpan = new TimeSpan(0, 0, 5, 0);

        /// <summary>
        /// Span the timer will fire on when we dont know AD ready status and finally have to do a hostname lookup in any case
        /// </summary>
        protected TimeSpan _defaultADResolutionTimeSpan = new TimeSpan(0, 2, 0, 0); // default 2 hours for now

        /// <summary>
        /// Cache of IP addresses so we do not have to constantly query the database
        /// </summary>
        protected Dictionary<string, string> IpCache;

        /// <summary>
        /// Optionally force name resolution for entries marked as unresolved
        /// </summary>
        private bool _forceHostNameResolution;

        /// <summary>
        /// Whether the name resolution lease is held
        /// </summary>
        private bool _leaseHeld;

        /// <summary>
        /// Token of the scheduled name resolution run
        /// </summary>
        private int _scheduleToken = MonitorScheduler.UninitializedToken;

        /// <summary>
        /// Time at which the last completed name resolution run took its snapshot
        /// </summary>
        private DateTime _lastSelectTime = DateTime.MinValue;

        /// <summary>
        /// default, no arg constructor
        /// </summary>
        public AsyncNameResolutionWorker()
        {
        }

        ///<summary>
        /// Constructor with Virtual Site context
        ///</summary>
        public AsyncNameResolutionWorker(MonitorVirtualSiteContextBase virtualSiteContext)
            : base(virtualSiteContext)
        {
        }


        /// <see cref="IMonitorWorker"/>
        public override string Name
        {
            get { return "AsyncNameResolutionWorker"; }
        }

        /// <see cref="IMonitorWorker"/>
        public override bool Running { get; protected set; }

        /// <see cref="IMonitorWorker"/>
        public override void StartWorker()
        {
            // Register for lease changes...
            if (_virtualSiteContext != null)
            {
                // Registering returns the current lease state, which seeds _leaseHeld before the
                // first run.
                _leaseHeld = _virtualSiteContext.SiteServicesLeaseStateManager.RegisterListener(LeaseChanged).NameResolutionLease;
            }
            else
            {
                _leaseHeld = SiteServicesLeaseStateManager.Instance.RegisterListener(LeaseChanged).NameResolutionLease;
            }

            // The lease listener is registered on every call, but a repeated start does not create
            // a second schedule or reset the cache.
            if (!Running)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Async name resolution worker started.");
                Running = true;
                IpCache = new Dictionary<string, string>();
                _scheduleToken = MonitorScheduler.Instance.Schedule(RunNameResolution, null, _defaultTimeSpan);
            }
        }

        /// <see cref="IMonitorWorker"/>
        public override void StopWorker()
        {
            // Running is cleared first so that a run already in progress does not schedule another
            // one.
            Running = false;
            if (_scheduleToken != MonitorScheduler.UninitializedToken)
            {
                MonitorScheduler.Instance.Cancel(_scheduleToken);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Async name resolution worker stopped.");
        }

        /// <see cref="IMonitorWorker"/>
        public void LeaseChanged(ISiteServicesLeaseState newState)
        {
           // This flag is shared with SiteServicesChangeListener, and whichever one is notified
           // last decides the value.
           _leaseHeld = newState.NameResolutionLease;
        }

        /// <see cref="MonitorWorker"/>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            // Retrieve the config changes that are relevant to us
            _defaultTimeSpan = TimeSpan.FromMinutes(newConfig.NameResolutionPollPeriodMinutes);
            // The poll period is given in minutes, so a value of 5 gives a 5 minute interval.
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution period set to {0}", newConfig.NameResolutionPollPeriodMinutes);
            _forceHostNameResolution = newConfig.ForceHostNameResolution;
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Force host name resolution set to {0}", newConfig.ForceHostNameResolution);
        }

        /// <see cref="MonitorWorker"/>
        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            _leaseHeld = newLease.NameResolutionLease;
        }

        /// <summary>
        /// Verify the leases and then perform the lookups.
        /// </summary>
        /// <param name="state">required signature for a timer callback but ignored</param>
        protected void RunNameResolution(object state)
        {
            try
            {
                // The lease is checked on every tick. Without it the run does nothing, but it is
                // still rescheduled so work resumes once the lease is gained.
                if (_leaseHeld && Running)
                {
                    RunDatabaseIpLookup();
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Host Name Resolution Poll: Failed with error, rerunning at next retry interval.  Exception: {0}", e.ToString());
            }

            if (Running)
            {
                // Each run schedules the next one using the current _defaultTimeSpan, so a changed
                // poll period applies from the following run. This happens after the catch, so a
                // failed run still reschedules.
                _scheduleToken = MonitorScheduler.Instance.Schedule(RunNameResolution, null, _defaultTimeSpan);
            }
        }

        /// <summary>
        /// gets the queries from the configuration and executes them and processes the results
        /// </summary>
        protected virtual void RunDatabaseIpLookup(string dbUnresolved = DbUnresolved)
        {
            // With no connection string configured, the run returns without doing anything and is
            // rescheduled as usual.
            bool isConfigured = VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured;
            if (!isConfigured)
            {
                return;
            }

            using (var monitorContext = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
            {
                if (_forceHostNameResolution)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Host name resolution worker configured to force name resolution for unresolved IP addresses");
                }

                DateTime selectNow = DateTime.UtcNow;
                DateTime selectWindow = selectNow - TimeSpan.FromSeconds(windowPeriod);
                if (_lastSelectTime != DateTime.MinValue && _lastSelectTime < selectWindow)
                {
                    selectWindow = _lastSelectTime;
                }
                // In normal mode only addresses whose name is null are picked, so a record already
                // marked Unresolved is not retried. Forced mode also picks Unresolved names, so
                // every earlier failure is retried each run. Both queries keep records created
                // strictly after selectWindow, which reaches back windowPeriod seconds or to the
                // start of the last completed run if that is earlier, newest first, capped at
                // maxRecords. For example, at 12:10:00 UTC after a run at 12:05:00, only records
                // after 12:05:00 qualify, and at most 1000 of them.
                var connections = _forceHostNameResolution
                    ? monitorContext.Set<Model.Connection>()
                            .Where(c => ((c.ConnectedViaIPAddress != null) && (c.ConnectedViaIPAddress != string.Empty) && (c.ConnectedViaIPAddress != "127.0.0.1") && ((c.ConnectedViaHostName == null) || (c.ConnectedViaHostName.Equals(dbUnresolved)))) ||
                                        ((c.LaunchedViaIPAddress != null) && (c.LaunchedViaIPAddress != string.Empty) && (c.LaunchedViaIPAddress != "127.0.0.1") && ((c.LaunchedViaHostName == null) || (c.LaunchedViaHostName.Equals(dbUnresolved)))) ||
                                        ((c.ClientAddress != null) && (c.ClientAddress != string.Empty) && (c.ClientAddress != "127.0.0.1") && ((c.ClientName == null) || (c.ClientName.Equals(dbUnresolved)))))
                            .Where(c => c.CreatedDate > selectWindow)
                            .OrderByDescending(c => c.CreatedDate)
                            .Take(maxRecords)
                    : monitorContext.Set<Model.Connection>()
                            .Where(c => ((c.ConnectedViaIPAddress != null) && (c.ConnectedViaIPAddress != string.Empty) && (c.ConnectedViaIPAddress != "127.0.0.1") && (c.ConnectedViaHostName == null)) ||
                                        ((c.LaunchedViaIPAddress != null) && (c.LaunchedViaIPAddress != string.Empty) && (c.LaunchedViaIPAddress != "127.0.0.1") && (c.LaunchedViaHostName == null)) ||
                                        ((c.ClientAddress != null) && (c.ClientAddress != string.Empty) && (c.ClientAddress != "127.0.0.1") && (c.ClientName == null)))
                            .Where(c => c.CreatedDate > selectWindow)
                            .OrderByDescending(c => c.CreatedDate)
                            .Take(maxRecords)
                    ;
                foreach (var connectionRecord in connections)
                {
                    // The cache is shared across all records in a run, so each distinct address is
                    // looked up at most once per run. Loopback and empty addresses are never
                    // looked up or cached.
                    if ((connectionRecord.ConnectedViaIPAddress != null) && (connectionRecord.ConnectedViaIPAddress != string.Empty) && (connectionRecord.ConnectedViaIPAddress != "127.0.0.1") && !IpCache.ContainsKey(connectionRecord.ConnectedViaIPAddress))
                    {
                        ResolveIpToHostName(connectionRecord.ConnectedViaIPAddress);
                    }

                    if ((connectionRecord.LaunchedViaIPAddress != null) && (connectionRecord.LaunchedViaIPAddress != string.Empty) && (connectionRecord.LaunchedViaIPAddress != "127.0.0.1") && !IpCache.ContainsKey(connectionRecord.LaunchedViaIPAddress))
                    {
                        ResolveIpToHostName(connectionRecord.LaunchedViaIPAddress);
                    }

                    if ((connectionRecord.ClientAddress != null) && (connectionRecord.ClientAddress != string.Empty) && (connectionRecord.ClientAddress != "127.0.0.1") && !IpCache.ContainsKey(connectionRecord.ClientAddress))
                    {
                        ResolveIpToHostName(connectionRecord.ClientAddress);
                    }

                    // This runs even when nothing new was resolved, because an address cached by
                    // an earlier record still has to be copied onto this one.
                    UpdateConnectionRecord(connectionRecord);
                }

                // All updates in a run are saved together at the end. If an exception occurs
                // earlier in the loop, none of the run's changes are saved.
                monitorContext.SaveChanges();
                _lastSelectTime = selectNow;

                // Prepare for next run by clearing the current cache
                IpCache.Clear();
            }
        }

        ///<summary>
        /// Calls Dns.GetHostEntry wrapped to be virtual and thus stubbable
        ///</summary>
        ///<param name="ipAddress">ip address to reverse lookup</param>
        protected virtual IPHostEntry LookupIpAddress(string ipAddress)
        {
            return Dns.GetHostEntry(ipAddress);
        }

        /// <summary>
        /// Populates the IP address information for the associated IP address lookup record
        /// </summary>
        /// <param name="connectionLookup">connection record obtained from the database</param>
        private void UpdateConnectionRecord(Model.Connection connectionLookup)
        {
            if (connectionLookup != null)
            {
                if (connectionLookup != null)
                {
                    if (!String.IsNullOrEmpty(connectionLookup.ConnectedViaIPAddress) && IpCache.ContainsKey(connectionLookup.ConnectedViaIPAddress))
                    {
                        // A name that is already resolved is never overwritten. Only a missing
                        // name or an Unresolved marker is replaced.
                        if (String.IsNullOrEmpty(connectionLookup.ConnectedViaHostName) || connectionLookup.ConnectedViaHostName.Equals(DbUnresolved))
                        {
                            connectionLookup.ConnectedViaHostName = IpCache[connectionLookup.ConnectedViaIPAddress];
                        }
                    }

                    if (!String.IsNullOrEmpty(connectionLookup.LaunchedViaIPAddress) && IpCache.ContainsKey(connectionLookup.LaunchedViaIPAddress))
                    {
                        if (String.IsNullOrEmpty(connectionLookup.LaunchedViaHostName) || connectionLookup.LaunchedViaHostName.Equals(DbUnresolved))
                        {
                            connectionLookup.LaunchedViaHostName = IpCache[connectionLookup.LaunchedViaIPAddress];
                        }
                    }

                    if (!String.IsNullOrEmpty(connectionLookup.ClientAddress) && IpCache.ContainsKey(connectionLookup.ClientAddress))
                    {
                        if (String.IsNullOrEmpty(connectionLookup.ClientName) || connectionLookup.ClientName.Equals(DbUnresolved))
                        {
                            connectionLookup.ClientName = IpCache[connectionLookup.ClientAddress];
                        }
                    }

                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution worker updated connection {0} for session key {1}", connectionLookup.Id, connectionLookup.SessionKey);
                }
            }
            else
            {
                // A null record is rejected here, and the exception aborts the whole run before
                // anything is saved.
                throw new ArgumentException("Invalid IpLookupInfo record while updating connection record.");
            }
        }

        /// <summary>
        /// Resolves IP address to HostName
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        private void ResolveIpToHostName(string ipAddress)
        {
            // ipAddress is non-empty whenever the lookup is attempted, and every handled path
            // assigns hostName, so an empty name is never cached.
            var hostName = String.Empty;

            if (!String.IsNullOrEmpty(ipAddress))
            {
                // Perform the lookup
                try
                {
                    // Get the host entry of the IP address that matches the IP address specified in the ipAddress column
                    IPHostEntry host = LookupIpAddress(ipAddress);

                    // assign the host name, we will get a host name back based on the way we made the query
                    hostName = host.HostName;
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution worker resolved {0} to {1}", ipAddress, hostName);
                }
                catch (ArgumentNullException ex)
                {
                    // A failed lookup is cached as DbUnresolved rather than left empty.
                    // UpdateConnectionRecord then writes it to the record, so the normal query
                    // stops selecting that record.
                    hostName = DbUnresolved;
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution worker error {0}", ex.Message);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    hostName = DbUnresolved;
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution worker error ip for {0}, {1}", ipAddress, ex.Message);
                }
                catch (SocketException ex)
                {
                    hostName = DbUnresolved;
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution worker error for ip {0}, {1}", ipAddress, ex.Message);
                }
                catch (ArgumentException ex)
                {
                    hostName = DbUnresolved;
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Host name resolution worker error for ip {0}, {1}", ipAddress, ex.Message);
                }

                // update the cache
                IpCache[ipAddress] = hostName;
            }
        }
    }
}
