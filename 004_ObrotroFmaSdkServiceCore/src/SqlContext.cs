/*
 * Manages the lifetime of the service's data access layer across a site connection and its
 * per-store child connections. Connect starts the stores through StartDal, which opens each
 * connection, checks host details and update state, and probes the schema. For the site store it
 * also registers the service and starts a 30-second heartbeat. When a start fails, a 30-second
 * retry timer calls RetryConnect until StartDal succeeds, with syncPoint and a shared wait handle
 * coordinating that callback with ClearRetryConnectTimer. A change on a child connection goes to
 * DbParamsChanged, which stops and restarts that store, and each store's outcome is written back
 * to its connection as Status and ErrorData.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Dal.Probe;
using Obrotro.Fenvavel.FenvavelUtilities;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Fma.Sdk.SiteServices;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Events;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    /// <summary>
    /// Implements ISqlContext; subscribers follow the site store through DalStarted, DalStopped and
    /// DalHeartbeat.
    /// </summary>
    public sealed class SqlContext : ISqlContext
    {
        /// <summary>
        /// Both the first delay and the repeat period of the heartbeat timer created in StartDal.
        /// </summary>
        static readonly TimeSpan activityPollPeriod = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static, so every SqlContext in the process serializes start, stop, status and change
        /// handling on the same lock, not only this instance.
        /// </summary>
        static readonly object dalLock = new object();
        /// <summary>
        /// Manual-reset event shared by all instances; RetryConnect resets it on entry and sets it
        /// when it gives up or finishes, and ClearRetryConnectTimer waits on it between attempts to
        /// claim syncPoint.
        /// </summary>
        static readonly IEventWaitHandle retryConnectEvent = Platform.Abstractions.Implementation<ITimerFactory2>().CreateManualResetEvent(false);

        /// <summary>
        /// Starts true so UpdateActivityTimeStamp does nothing until StartDal has registered the
        /// service; StopDal sets it back before disposing the timer.
        /// </summary>
        bool activityStopped = true;
        readonly IConstants constants;
        readonly IFmaLog log;
        readonly IEventLog events;
        readonly IActiveDirectory ad;
        readonly IInterServiceManager ism;
        readonly IFmaLog dalLog;
        readonly IServiceCoreDalBase dal;
        readonly ISchemaProvider schemaProvider;
        readonly SiteDataStoreConnection siteConnection;
        /// <summary>
        /// Outcome of the most recent StartDal per connection, true when it failed; StopDal resets
        /// an entry to false.
        /// </summary>
        readonly Dictionary<DataStoreConnection, Boolean> connectionError;
        /// <summary>
        /// System.Timers timer that drives RetryConnect; RunRetryConnectTimer checks it for null so
        /// it never creates a second one.
        /// </summary>
        Timer retryConnectTimer;
        ITimer activityTimer;
        /// <summary>
        /// Handshake between RetryConnect and ClearRetryConnectTimer: 0 idle, 1 a retry is running,
        /// -1 the timer is being cleared.
        /// </summary>
        int syncPoint;
        /// <summary>
        /// Set by the service start call in StartDal; 0 means not registered, and StopDal returns
        /// it to 0 after unregistering.
        /// </summary>
        Int32 serviceUniqueIdentifier;
        /// <summary>
        /// Set when a heartbeat poll fails so the next successful poll announces restored
        /// connectivity once.
        /// </summary>
        Boolean connectionLost;
        bool disposed;

        public event EventHandler<EventArgs> DalStarted;
        public event EventHandler<DalStoppedEventArgs> DalStopped;
        public event EventHandler<EventArgs> DalHeartbeat;

        /// <summary>
        /// Takes the inter-service manager and delegated admin provider from TypeResolver and the
        /// base and DAL loggers from Loggers.
        /// </summary>
        public SqlContext(SiteDataStoreConnection siteConnection, IServiceCoreDalBase dal, ISchemaProvider schemaProvider)
            : this(siteConnection, dal, schemaProvider, TypeResolver<IInterServiceManager>.Instance, TypeResolver<IDelegatedAdminProvider>.Instance, Loggers.Base, Loggers.Dal)
        {
        }

        /// <summary>
        /// Resolves constants, event log and directory services itself, subscribes DbParamsChanged
        /// on each child connection and points the DAL runtime at the DAL log and performance
        /// counters. No connection is opened here; Connect does that.
        /// </summary>
        public SqlContext(SiteDataStoreConnection siteConnection, IServiceCoreDalBase dal, ISchemaProvider schemaProvider, IInterServiceManager inIsm, IDelegatedAdminProvider delegatedAdminProvider, IFmaLog inLogger, IFmaLog inDalLog)
        {
            this.constants = TypeResolver<IConstants>.Instance;
            this.log = inLogger;
            this.events = TypeResolver<IEventLog>.Instance;
            this.ad = TypeResolver<IActiveDirectory>.Instance;
            this.ism = inIsm;
            this.DelegatedAdminProvider = delegatedAdminProvider;
            this.dalLog = inDalLog;

            this.dal = dal;
            this.schemaProvider = schemaProvider;
            this.siteConnection = siteConnection;
            // The site connection is keyed alongside its children so connectionError lookups in
            // StartDal and StopDal succeed for either.
            this.connectionError = new Dictionary<DataStoreConnection, Boolean> { { siteConnection, false } };

            foreach (var connection in siteConnection)
            {
                connectionError[connection] = false;
                connection.ConnectionChanged += DbParamsChanged;
            }


            DALRuntime.SetLog(this.dalLog);
            DALRuntime.EnablePerformanceCounters(constants.ServiceRegistryName);

            // Kept as a delegate so every probe creation in this class goes through one place; the
            // default builds a probe from the named store's connection.
            this.ProbeDalFactory = CreateProbeDal;
        }

        public IDelegatedAdminProvider DelegatedAdminProvider { get; }

        public Boolean IsActive
        {
            get
            {
                // Read under the shared lock so the open state is not observed part-way through a
                // start or stop.
                lock (dalLock)
                {
                    return siteConnection.IsOpen;
                }
            }
        }

        public ICollection<Guid> Features
        {
            get { return SchemaInfo.Features; }
        }

        public Int32 ServiceUniqueIdentifier
        {
            get { return serviceUniqueIdentifier; }
        }

        private Func<string, ISchemaProbeDAL> ProbeDalFactory { get; set; }

        /// <summary>
        /// Gets the Transaction Provider.
        /// </summary>
        public IFenvavelTxProvider GetTransactionProvider(String dataStore)
        {
            // Returns the named store's provider without taking dalLock.
            return siteConnection[dataStore].TransactionProvider;
        }

        /// <summary>
        /// Disposes the SQL Context.
        /// </summary>
        public void Dispose()
        {
            // Runs the shared cleanup; calls after the first find disposed set and do nothing.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reports a store's status without probing when it is closed or waiting to retry;
        /// otherwise probes the schema and caches the result on the connection. For a closed store
        /// the Status and ErrorData stored by the last start or stop are returned as they are.
        /// </summary>
        public ServiceStatus GetDalStatus(String dataStore, out Dictionary<String, String> errorData)
        {
            lock (dalLock)
            {
                var connection = siteConnection[dataStore];

                if (!connection.IsOpen)
                {
                    errorData = connection.ErrorData;

                    return connection.Status;
                }

                // An open connection in retry-connect state is reported as DalInitialized, and
                // that value replaces the cached status and clears the error data.
                if (connection.DalConnectivity == DALConnectivity.RetryConnect)
                {
                    errorData = null;

                    connection.Status = ServiceStatus.DalInitialized;
                    connection.ErrorData = errorData;

                    return ServiceStatus.DalInitialized;
                }

                // An open connection waiting to retry an upgrade or downgrade is reported as
                // HANotInitialized, again overwriting the cached status.
                if (connection.DalConnectivity == DALConnectivity.RetryUpgradeOrDowngrade)
                {
                    errorData = null;

                    connection.Status = ServiceStatus.HANotInitialized;
                    connection.ErrorData = errorData;

                    return ServiceStatus.HANotInitialized;
                }

                // Only an open store in neither retry state reaches the probe;
                // updateStaticFeatures is false so this status check leaves the static feature
                // data alone.
                var probe = this.ProbeDalFactory(dataStore);

                var status = GetDalStatus(dataStore, probe, false, false, out errorData);

                connection.Status = status;
                connection.ErrorData = errorData;

                return status;
            }
        }

        /// <summary>
        /// Probes a caller-supplied connection string against the named store's schema without
        /// touching the live connection's cached status. An invalid string is returned as
        /// InvalidConnectionString with null extra data instead of being thrown.
        /// </summary>
        public ServiceStatus TestDalConnection(
            String connectionString,
            String dataStore,
            Boolean returnExtraDatabaseData,
            out Dictionary<String, String> extraData)
        {
            try
            {
                var probe = siteConnection[dataStore].CreateProbeDal(connectionString, shouldLogInsecureMessage: true);

                return this.GetDalStatus(dataStore, probe, false, returnExtraDatabaseData, out extraData);
            }
            catch (DALInvalidConnectionStringException)
            {
                extraData = null;
                return ServiceStatus.InvalidConnectionString;
            }
        }

        /// <summary>
        /// Builds a site service manager on the live site connection with the current
        /// ServiceUniqueIdentifier, which is nonzero only after StartDal has registered the
        /// service. Zone lookups are deferred through lambdas, so the inter-service manager is
        /// consulted when they are called.
        /// </summary>
        public ISiteServiceManager CreateSiteServiceManager(Guid virtualSiteId)
        {
            var zoneData = new ZoneData(() => ism.LocalZoneUid, () => ism.PrimaryZoneUid,
                controllerUid => ism.GetZoneForController(controllerUid));

            return SiteServiceManager.Create(
                virtualSiteId,
                ServiceUniqueIdentifier,
                siteConnection.DalConnection,
                constants.SiteSchemaName + ".",
                zoneData,
                dalLog);
        }

        /// <summary>
        /// Lists schema versions relative to the database's current version, newest first. Known
        /// versions are fetched only when upgrades or downgrades are asked for, and the current
        /// version is added before filtering. Example: current 7.5 and known versions 7.0 and 8.0,
        /// with upgrades and current requested, gives [8.0, 7.5].
        /// </summary>
        public Version[] GetPossibleDBVersions(Boolean includeCurrent, Boolean includeUpgrades, Boolean includeDowngrades, Boolean includeUnreachable, String dataStore)
        {
            ISchemaProbeDAL probe = this.ProbeDalFactory(dataStore);

            var versions = new List<Version>();

            if (includeUpgrades || includeDowngrades)
            {
                versions.AddRange(probe.GetSchemaKnownVersions(!includeUnreachable));
            }

            ISchemaInfo schemaInfo;

            // Reads the current schema version that every filter below compares against.
            probe.GetSchemaInfo(out schemaInfo, false);

            Version current = schemaInfo.Version;

            versions.Add(current);

            return versions.Where(v =>
                (includeUpgrades && v > current)
                || (includeCurrent && v == current)
                || (includeDowngrades && v < current))
                .OrderByDescending(v => v)
                .ToArray();
        }

        /// <summary>
        /// Builds a fresh probe for the store and returns its script and out flags as they come.
        /// </summary>
        public String GetSchemaUpdateScript(String serviceInstanceName, String databaseName, Version targetVersion, String dataStore, out Boolean needsExclusive, out Boolean canUndo)
        {
            return ProbeDalFactory(dataStore).GetSchemaUpdateScript(serviceInstanceName, databaseName, targetVersion, out needsExclusive, out canUndo);
        }

        /// <summary>
        /// Starts all stores under the shared lock, first stopping any pending retry so a timer
        /// callback cannot run StartDal alongside this call. A failure either arms the retry timer
        /// or, for anything other than SQL or data store errors, raises an event and rethrows.
        /// </summary>
        public void Connect()
        {
            lock (dalLock)
            {
                try
                {
                    // ensure that the retry timer is not running
                    ClearRetryConnectTimer();
                    // Reset even when no timer existed, since ClearRetryConnectTimer only zeroes
                    // syncPoint when it has a timer to clear.
                    syncPoint = 0;

                    // initialize the data access layer to start connecting to the back-end database
                    if (!this.StartDal())
                    {
                        // if unable to establish connection to the database, start a timer that will
                        // attempt to re-establish the connection on a regular basis until it succeeds
                        RunRetryConnectTimer();
                    }
                }
                catch (Exception ex)
                {
                    log.TraceErr("InitDAL : Error connecting to Database Message: {0}", ex.ToString());

                    // SQL and data store exceptions are left to the retry timer; any other
                    // exception is reported and propagated.
                    if (!(ex is SqlException || ex is DALDataStoreException))
                    {
                        events.RaiseStartDalError(ex.ToString());
                        throw;
                    }

                    RunRetryConnectTimer();
                }

                // Logged on every path that does not rethrow, including when only the retry timer
                // was started.
                log.TraceMsg("DAL initialized");
            }
        }

        /// <summary>
        /// Raised in StartDal before child connections are loaded, so a handler that throws makes
        /// that start fail with HANotInitialized.
        /// </summary>
        void OnDalStarted()
        {
            DalStarted.Fire(this, EventArgs.Empty);
        }

        /// <summary>
        /// aborting is true when the stop comes from a connection change and false when it comes
        /// from Dispose.
        /// </summary>
        void OnDalStopped(Boolean aborting)
        {
            DalStopped.Fire(this, new DalStoppedEventArgs(aborting));
        }

        /// <summary>
        /// Raised after each successful activity poll while the site store is running.
        /// </summary>
        void OnDalHeartbeat()
        {
            DalHeartbeat.Fire(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs once and only for explicit disposal: it tells the DAL runtime the service
        /// disconnected and unsubscribes from connection changes before stopping, so later changes
        /// no longer restart anything.
        /// </summary>
        void Dispose(Boolean disposing)
        {
            lock (dalLock)
            {
                // avoid allowing 3rd-party code to cause FxCop violation CA1065
                if (!disposed && disposing)
                {
                    DALRuntime.NoteServiceDisconnected();

                    foreach (var connection in siteConnection)
                    {
                        connection.ConnectionChanged -= DbParamsChanged;
                    }

                    // Stopping the site store also clears the retry timer, the heartbeat and the
                    // service registration.
                    StopDal("Site", false);
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// Starts whatever is not open and returns true only when every store ended without error.
        /// Example: site closed, StartDal("Site") succeeds but a child's connectionError entry is
        /// still true from an earlier failure, so the result is false and Connect arms the retry
        /// timer.
        /// </summary>
        Boolean StartDal()
        {
            lock (dalLock)
            {
                using(new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.SqlContext.StartDal"))
                {
                    // True means success here; the &= below can only clear it, so an open site
                    // whose children are all open returns true without any work.
                    Boolean err = true;

                    // check if connections are already opened
                    if (!siteConnection.IsOpen)
                    {
                        err = StartDal("Site");

                        if (err)
                        {
                            foreach (var connection in siteConnection.Connections.Values)
                            {
                                err &= !connectionError[connection];
                            }
                        }
                    }
                    else
                    {
                        // ensure that each connection is open
                        foreach (var connection in siteConnection.Connections.Values)
                        {
                            if (!connection.IsOpen)
                            {
                                // Each closed child is started on its own, so one failure does not
                                // stop the others being tried.
                                err &= StartDal(connection.DataStore);
                            }
                        }
                    }

                    if (err)
                    {
                        log.TraceMsg("All DAL(s) successfully started or unconfigured");
                    }

                    return err;
                }
            }
        }

        /// <summary>
        /// Starts one store: reopens its connection, then runs a chain of checks where each runs
        /// only if nothing before it failed, and records the outcome in connectionError, Status and
        /// ErrorData. Returns true on success. Callers hold dalLock: StartDal() and DbParamsChanged
        /// both take it.
        /// </summary>
        Boolean StartDal(String dataStore)
        {
            log.TraceMsg("Starting {0} DAL", dataStore);

            var connection = siteConnection[dataStore];

            // Closes first so every start begins from a closed connection.
            connection.Close();
            // Detached around Open so DbParamsChanged does not run for this connection while it is
            // being opened; it is reattached whatever Open returns.
            connection.ConnectionChanged -= DbParamsChanged;
            var error = !connection.Open();
            connection.ConnectionChanged += DbParamsChanged;

            ServiceStatus status;
            Dictionary<String, String> errorData;

            // A failed open or an empty connection string skips every check and keeps the status
            // and error data the connection already holds; an empty string with a successful open
            // still counts as success, which StartDal() logs as unconfigured.
            if (error || String.IsNullOrEmpty(connection.ConnectionString))
            {
                status = connection.Status;
                errorData = connection.ErrorData;
            }
            else
            {
                // Default result for a later check that fails without setting its own status, such
                // as the host lookup below.
                status = ServiceStatus.DalNotInitialized;
                errorData = null;

                String platformName = String.Empty;
                String platformVersion = String.Empty;
                Guid machineUuid = Guid.Empty;
                var machineSid = string.Empty;
                // Read once so the registration and the unregister calls later in this method use
                // the same enrollment mode.
                var isSiteAutoEnrollmentEnabled = ServiceSettings.Instance.SiteAutoEnrollmentEnabled;

                // A null anywhere in these lookups, such as a missing machine SID, surfaces as a
                // NullReferenceException and fails the start with DalNotInitialized.
                try
                {
                    platformName = ad.LogicalMachineName;
                    platformVersion = ad.CurrentComputerQualifiedHostName;
                    machineUuid = ad.CurrentComputerUuid;
                    machineSid = ad.CurrentComputerSid.Value;
                }
                catch (NullReferenceException nre)
                {
                    log.TraceMsg("Cannot get host details : {0}", nre);
                    error = true;
                }

                if (!error)
                {
                    try
                    {
                        // A database with an update running is reported as DbUpdateInProgress;
                        // this query also maps a missing database or bad connection arguments to
                        // their own statuses.
                        if (dal.IsDatabaseUpdateInProgress())
                        {
                            log.TraceMsg("Database has update running - destroying DAL");
                            status = ServiceStatus.DbUpdateInProgress;
                            error = true;
                        }
                    }
                    catch (DALDataStoreException ex)
                    {
                        log.TraceMsg("Database not found {0}", ex);
                        status = ServiceStatus.DbNotFound;
                        error = true;
                    }
                    catch (ArgumentException ex)
                    {
                        log.TraceMsg("Invalid DB Connection Arguments {0}", ex);
                        status = ServiceStatus.InvalidConnectionString;
                        error = true;
                    }
                }

                if (!error)
                {
                    // The probe updates static features for the site store only. DalOk,
                    // DbUpdateAvailable, DbConversionFromExpress and DbDowngradeAvailable all
                    // count as a usable database.
                    status = ProbeDal(dataStore, out errorData);

                    error = status != ServiceStatus.DalOk && status != ServiceStatus.DbUpdateAvailable
                            && status != ServiceStatus.DbConversionFromExpress
                            && status != ServiceStatus.DbDowngradeAvailable;
                }

                if (!error)
                {
                    // Only a SiteDataStoreConnection registers the service, starts the heartbeat
                    // and loads child connections; other stores only discover update scripts.
                    if (connection is SiteDataStoreConnection)
                    {
                        var os = Environment.OSVersion.Platform.ToString();
                        var version = Environment.OSVersion.Version.ToString();

                        // The SQL user name comes from the site connection string and is sent only
                        // in auto-enrollment mode.
                        var builder = new SqlConnectionStringBuilder(siteConnection.ConnectionString);
                        var databaseUsername = builder.UserID;

                        if (!isSiteAutoEnrollmentEnabled)
                        {
                            this.serviceUniqueIdentifier = dal.ServiceStart(machineUuid, os, version, constants.ServiceVersion.ToString(), platformVersion, platformName);
                        }
                        else
                        {
                            this.serviceUniqueIdentifier = dal.ServiceStartAutoEnroll(machineUuid, os, version, constants.ServiceVersion.ToString(), platformVersion, platformName, databaseUsername, machineSid);
                        }

                        // A returned identifier of 0 is treated as not registered and fails the
                        // start.
                        if (this.ServiceUniqueIdentifier == 0)
                        {
                            log.TraceMsg("Service not registered");
                            status = ServiceStatus.ServiceNotRegistered;
                            error = true;
                        }

                        if (!error)
                        {
                            // Runs for every registered start, including conversion and downgrade,
                            // before deciding whether to go fully live.
                            DoDiscoverDbUpdates(dataStore);

                            // Only DalOk and DbUpdateAvailable go fully live.
                            // DbConversionFromExpress and DbDowngradeAvailable leave the store
                            // open and successful but unregister the service straight away, with
                            // no DalStarted event and no heartbeat.
                            if (status == ServiceStatus.DalOk || status == ServiceStatus.DbUpdateAvailable)
                            {
                                try
                                {
                                    OnDalStarted();
                                    siteConnection.LoadConnections();
                                }
                                catch (Exception ex)
                                {
                                    log.TraceErr("Exception thrown Starting DAL: {0}", ex);
                                    events.RaiseAfterStartDalError(ex.ToString());
                                    status = ServiceStatus.HANotInitialized;
                                    error = true;
                                }

                                if (!error)
                                {
                                    activityStopped = false;
                                    // Heartbeat fires after one period and then every 30 seconds;
                                    // activityStopped is cleared first so the first tick is not
                                    // ignored.
                                    activityTimer = Platform.Abstractions.Implementation<ITimerFactory2>().CreateTimer(
                                        UpdateActivityTimeStamp,
                                        null,
                                        activityPollPeriod,
                                        activityPollPeriod);
                                }
                            }
                            else
                            {
                                // A downgrade still loads child connections; a failure there fails
                                // the start with HANotInitialized, and the service is unregistered
                                // either way.
                                if (status == ServiceStatus.DbDowngradeAvailable)
                                {
                                    // We are in a non ha situation.
                                    try
                                    {
                                        siteConnection.LoadConnections();
                                    }
                                    catch (Exception ex)
                                    {
                                        log.TraceErr("Exception thrown Starting DAL: {0}", ex);
                                        events.RaiseAfterStartDalError(ex.ToString());
                                        status = ServiceStatus.HANotInitialized;
                                        error = true;
                                    }
                                }

                                if(isSiteAutoEnrollmentEnabled)
                                {
                                    dal.ServiceStopAutoEnroll(this.ServiceUniqueIdentifier);
                                }
                                else
                                {
                                    dal.ServiceStop(this.ServiceUniqueIdentifier);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other stores succeed once the probe passes, after discovering their
                        // update scripts.
                        DoDiscoverDbUpdates(dataStore);
                    }
                }

                // Any failed check closes the connection that Open had opened.
                if (error)
                {
                    connection.Close();
                }
            }

            // Recorded on every path, including a failed open, and read later by StartDal() and
            // the public GetDalStatus.
            connectionError[connection] = error;
            connection.Status = status;
            connection.ErrorData = errorData;

            return !error;
        }

        /// <summary>
        /// For the site store, builds required and optional feature lists and has the probe check
        /// the database against them and the store's known schema version. Other stores are probed
        /// with empty feature lists and never update static features, whatever the caller passed.
        /// </summary>
        ServiceStatus GetDalStatus(String dataStore, ISchemaProbeDAL probe, Boolean updateStaticFeatures, Boolean returnExtraDatabaseData, out Dictionary<string, string> extraData)
        {
            var guidList = new List<Guid>();
            var optionalFeatures = new List<Guid>();

            if (dataStore.Equals("Site", StringComparison.OrdinalIgnoreCase))
            {
                // XD5, KVP was graph installed - the base functionality feature
                guidList.Add(schemaProvider.GetDatabaseFeatureGuid("RalveVan 5 base functionality"));

                if (constants.MandatoryDatabaseFeatures != null)
                {
                    guidList.AddRange(constants.MandatoryDatabaseFeatures); // Mandatory features not in the XD5 default set.
                }

                // XD75, A full XD75 install
                optionalFeatures.Add(schemaProvider.GetDatabaseFeatureGuid("RalveVan 7.5 base functionality"));

                if (constants.OptionalDatabaseFeatures != null)
                {
                    optionalFeatures.AddRange(constants.OptionalDatabaseFeatures); // Optional features in the default install
                }
            }
            else
            {
                updateStaticFeatures = false;
            }

            // The version this build expects for the store, which the probe compares with the
            // database.
            Version schemaKnownVersion = constants.SchemaDefinitions[dataStore].Version;

            // This functionality is in a seperate, probe method... To allow driving of the sql from a database connection string.
            ServiceStatus status = probe.ProbeDatabase(guidList.ToArray(), optionalFeatures.ToArray(), schemaKnownVersion,
                updateStaticFeatures, out extraData, returnExtraDatabaseData);

            // Each extra key and value the probe returned is traced before the status.
            foreach (var pair in extraData)
            {
                log.TraceMsg("GetDalStatus(): ExtraData.Key={0}, Value={1}", pair.Key, pair.Value);
            }

            log.TraceMsg("GetDalStatus() Probe status: {0}", status);

            return status;
        }

        /// <summary>
        /// Start-time probe: unlike the public GetDalStatus, the site store is probed with
        /// updateStaticFeatures true.
        /// </summary>
        ServiceStatus ProbeDal(String dataStore, out Dictionary<string, string> errorData)
        {
            var probe = this.ProbeDalFactory(dataStore);

            var updateStaticFeatures = dataStore.Equals("Site", StringComparison.OrdinalIgnoreCase);

            return this.GetDalStatus(dataStore, probe, updateStaticFeatures, false, out errorData);
        }

        /// <summary>
        /// Stops the timer, then loops until it can move syncPoint from 0 to -1, which succeeds
        /// only when no RetryConnect is mid-attempt. A callback arriving in this window sees -1,
        /// sets syncPoint back to 0 and signals the event, letting the loop claim it. Each wait is
        /// capped at one second.
        /// </summary>
        void ClearRetryConnectTimer()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.SqlContext.ClearTimer"))
            {
                if (retryConnectTimer != null)
                {
                    retryConnectTimer.Stop();

                    // ensure that any pending callback has completed before exiting
                    while (System.Threading.Interlocked.CompareExchange(ref syncPoint, -1, 0) != 0)
                    {
                        retryConnectEvent.WaitOne(TimeSpan.FromSeconds(1));
                    }

                    // Disposing and nulling the field lets RunRetryConnectTimer create a fresh
                    // timer later.
                    retryConnectTimer.Dispose();
                    retryConnectTimer = null;
                    syncPoint = 0;
                }
            }
        }

        /// <summary>
        /// Creates and starts the 30-second retry timer only when none exists, so repeated failures
        /// never stack timers. Elapsed runs on thread pool threads and can overlap itself, which
        /// syncPoint guards against.
        /// </summary>
        void RunRetryConnectTimer()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.SqlContext.RunTimer"))
            {
                if (retryConnectTimer == null)
                {
                    retryConnectTimer = new Timer();
                    retryConnectTimer.Elapsed += (s, e) => RetryConnect();
                    retryConnectTimer.Interval = 30000;
                    retryConnectTimer.Start();
                }
            }
        }

        /// <summary>
        /// Looks for upgrade scripts in a folder beside the executing assembly; the site store
        /// passes a null connection name and any other store its own name.
        /// </summary>
        void DoDiscoverDbUpdates(String dataStore)
        {
            dalLog.TraceEntryExit("DAL >>> DoDiscoverDbUpdates()");

            var upgradeScriptOnServerLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), constants.DBUpgradeScriptsFolder);

            dalLog.TraceEntryExit("DAL Checking for updates in: {0}", upgradeScriptOnServerLocation);
            String connectionName = null;

            if (!dataStore.Equals("Site", StringComparison.OrdinalIgnoreCase))
            {
                connectionName = dataStore;
            }

            ProbeDalFactory(dataStore).DiscoverDbUpdates(upgradeScriptOnServerLocation, constants.TargetService, connectionName, shouldLogInsecureMessage: true);

            dalLog.TraceEntryExit("DAL <<< DoDiscoverDbUpdates()");
        }

        /// <summary>
        /// Timer callback: claims syncPoint from 0 to 1, runs a full StartDal() and stops the timer
        /// once every store is up. The finally block releases syncPoint and sets the event so a
        /// waiting ClearRetryConnectTimer can go on.
        /// </summary>
        void RetryConnect()
        {
            log.TraceMsg("Retrying the database connection");

            // Reset before claiming so a waiter in ClearRetryConnectTimer blocks until this
            // attempt ends.
            retryConnectEvent.Reset();

            // handle concurrency of retry timer callbacks
            int previousSyncPoint = System.Threading.Interlocked.CompareExchange(ref syncPoint, 1, 0);

            // -1 means ClearRetryConnectTimer is clearing the timer; handing syncPoint back as 0
            // and signalling lets its loop claim it and finish.
            if (previousSyncPoint == -1)
            {
                log.TraceMsg("Timer being cleared -- abandoning retry");
                syncPoint = 0;
                retryConnectEvent.Set();
                return;
            }

            // Another callback is still retrying; this one leaves syncPoint and the event for that
            // one to release.
            if (previousSyncPoint == 1)
            {
                log.TraceMsg("Retry in progress -- abandoning retry");
                return;
            }

            try
            {
                if (StartDal())
                {
                    // Stopped, not disposed: the timer object stays in retryConnectTimer until
                    // ClearRetryConnectTimer disposes it.
                    retryConnectTimer.Stop();
                    log.TraceMsg("Stopping retry operation");
                }
            }
            catch (Exception ex)
            {
                syncPoint = 0;
                log.TraceErr("Retry InitDAL : Error connecting to Database Message: {0}", ex.ToString());

                // Same split as Connect: SQL and data store errors wait for the next tick,
                // anything else is reported and rethrown from the timer callback.
                if (!(ex is SqlException || ex is DALDataStoreException))
                {
                    events.RaiseRestartDalError(ex.ToString());
                    throw;
                }
            }
            finally
            {
                syncPoint = 0;
                retryConnectEvent.Set();
            }
        }

        /// <summary>
        /// Heartbeat callback; activityStopped makes a tick during or after StopDal do nothing. A
        /// failing poll raises a connectivity-lost event on every failing tick and sets
        /// connectionLost so recovery is announced once.
        /// </summary>
        void UpdateActivityTimeStamp(Object state)
        {
            if (activityStopped) return;

            try
            {
                dal.ServiceActivityPoll(ServiceUniqueIdentifier);

                OnDalHeartbeat();

                if (connectionLost)
                {
                    events.RaiseDatabaseConnectivityRestored();
                    connectionLost = false;
                }
            }
            catch (Exception ex)
            {
                events.RaiseDatabaseConnectivityLost(ex.Message, ex.GetType());
                log.TraceErr("{0}", ex.ToString());
                connectionLost = true;
            }
        }

        /// <summary>
        /// Stops one store if it is open. For the site store it raises DalStopped, clears child
        /// connections, cancels the retry timer and heartbeat, and unregisters the service,
        /// swallowing SQL and DAL errors from that call. The store is then closed and reset to
        /// DalNotInitialized with no error data.
        /// </summary>
        void StopDal(String dataStore, Boolean aborting)
        {
            var connection = siteConnection[dataStore];

            if (!connection.IsOpen)
                return;

            log.TraceMsg("Stopping Dal");

            if (connection is SiteDataStoreConnection)
            {
                try
                {
                    OnDalStopped(aborting);
                    siteConnection.ClearConnections();
                }
                catch (Exception ex)
                {
                    log.TraceErr("Exception thrown Stopping DAL:", ex);
                    events.RaiseAfterStartDalError(ex.ToString());
                }

                ClearRetryConnectTimer();

                if (activityTimer != null)
                {
                    activityStopped = true;
                    activityTimer.Dispose();
                }

                if (this.ServiceUniqueIdentifier != 0)
                {
                    try
                    {
                        if(ServiceSettings.Instance.SiteAutoEnrollmentEnabled)
                        {
                            dal.ServiceStopAutoEnroll(this.ServiceUniqueIdentifier);
                        }
                        else
                        {
                            dal.ServiceStop(this.ServiceUniqueIdentifier);
                        }
                    }
                    catch (SqlException)
                    {
                    }
                    catch (DALDataStoreException)
                    {
                    }
                    catch (DALException)
                    {
                    }
                }

                // Cleared even when unregistering failed, so the next StartDal registers afresh.
                serviceUniqueIdentifier = 0;
            }

            connection.Close();
            connectionError[connection] = false;
            connection.Status = ServiceStatus.DalNotInitialized;
            connection.ErrorData = null;
        }

        /// <summary>
        /// Handles a parameter change on a connection by stopping and restarting that store under
        /// the lock. A child store is restarted only while the site has a connection string; a
        /// failed start arms the retry timer, and an InvalidOperationException stops the store
        /// again.
        /// </summary>
        void DbParamsChanged(Object sender, EventArgs args)
        {
            lock (dalLock)
            {
                var connection = (DataStoreConnection)sender;
                var dataStore = connection.DataStore;

                this.StopDal(dataStore, true);

                if (connection is SiteDataStoreConnection || !String.IsNullOrEmpty(siteConnection.ConnectionString))
                {
                    try
                    {
                        if (!this.StartDal(dataStore))
                        {
                            // unable to establish connection to the database - start a timer that will
                            // attempt to re-establish the connection on a regular basis until it succeeds
                            this.RunRetryConnectTimer();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // StartDal will have logged an error message - nothing else required here.
                        this.StopDal(dataStore, true);
                    }
                }
            }
        }

        /// <summary>
        /// Default ProbeDalFactory: each call builds a new probe from the store's current
        /// connection.
        /// </summary>
        ISchemaProbeDAL CreateProbeDal(String dataStore)
        {
            return siteConnection[dataStore].CreateProbeDal();
        }
    }
}
