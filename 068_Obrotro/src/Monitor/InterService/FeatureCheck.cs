/*
 * Answers whether a named feature is turned on for the monitoring service, and supplies the site's
 * id, name and version. When the virtual site manager mode is single-tenant or multi-tenant, every
 * question is passed to the IVirtualSiteFeatureCheck the caller supplies. Otherwise answers come
 * from static fields that CheckCurrentSupport refills from the Config service's FeatureChecks API,
 * keeping them for at least five minutes and refilling under a lock. InitializeInterServiceManager
 * stores the client factory and registration check that the refill uses, so it must run before the
 * first non-multitenant query. The site accessors and the Is...Enabled wrappers all go through
 * CheckCurrentSupport, so they share one cache and one timestamp.
 */
using System;
using System.Linq;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.InterService.Ccs;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.InterService
{
    /// <summary>
    /// Provides Feature Check operations.
    /// The FeatureTable is cached but is cleared after a while to cause an immediate re-check.
    /// </summary>
    public static class FeatureCheck
    {
        /// <summary>
        /// Guards the refill in CheckCurrentSupport so only one thread queries the Config service
        /// at a time. Reading the cached flags in the switch does not take this lock.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Set by InitializeInterServiceManager and used only in the refill path to build the
        /// FeatureChecks client. The multitenant path never reads it.
        /// </summary>
        private static IInterServiceManager _interServiceManager;
        /// <summary>
        /// Minimum age the cached values must reach before the next refill. CacheIsStale compares
        /// against it with a strict greater-than.
        /// </summary>
        private static readonly TimeSpan FeatureCheckFrequency = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Starts at DateTime.MinValue, so the first non-multitenant query always finds the cache
        /// stale and refills. It holds a UTC time and moves forward only when the registration
        /// check reports a configured site.
        /// </summary>
        private static DateTime LastCheckTime = DateTime.MinValue;
        /// <summary>
        /// Stale once more than five minutes have passed since LastCheckTime. Example: a refill
        /// stamped at 10:00:00 UTC is still fresh at exactly 10:05:00, because the difference
        /// equals the frequency and the test is strict. It is stale at 10:05:01.
        /// </summary>
        private static bool CacheIsStale { get { return ((DateTime.UtcNow - LastCheckTime) > FeatureCheckFrequency); } }

        /// <summary>
        /// Read after every refill attempt. When it is null, or does not report a configured site,
        /// LastCheckTime is left unchanged and the next call refills again.
        /// </summary>
        private static IRegistrationStateCheck _serviceLogic;
        /// <summary>
        /// Null means the virtual site manager mode has not been read yet. IsMultitenantEnabled
        /// fills it on first access and nothing resets it, so the mode read at that moment holds
        /// for the life of the process.
        /// </summary>
        private static bool? _isMultitenantMonitorService = null;
        /// <summary>
        /// Cached answers from the Config service, one field per feature name below. Each field is
        /// overwritten only after its own IsFeatureEnabled call returns, and reads false until one
        /// has.
        /// </summary>
        private static bool _isApplicationFailureDataEnabled;
        private static bool _isApplicationMonitorDataEnabled;
        private static bool _isDesktopUsageMonitorDataEnabled;
        private static bool _isHistoricalMonitorDataEnabled;
        private static bool _isAlertsMonitorDataEnabled;
        private static bool _isLogOnPerformanceV2DataEnabled;
        private static bool _isResourceMonitorDataEnabled;
        private static bool _isAlertsMonitorDataV2Enabled;
        private static bool _isAppUsagePredictionEnabled;
        private static bool _isOneMonthDataRetentionEnabled;
        private static bool _isDiskMonitorDataEnabled;
        private static bool _isAppCentricTroubleshootingEnabled;
        private static bool _isApplicationDashboardEnabled;
        private static bool _isFmaDaCloudDirectorEnabled = false;
        private static bool _isMultitenantAdmin = false;
        private static bool _isMultitenantSite = false;
        private static bool _isEventHubIntegrationEnabled = false;
        private static bool _isCloudAlertIntegrationEnabled = false;
        private static bool _isMonitorMicroServiceEnabled = false;
        private static bool _isApplicationProbingEnabled = false;
        private static bool _isDesktopProbingEnabled = false;
        private static bool _isSmartScaleMonitoringEnabled = false;
        private static bool _isRdsAutoScalingEnabled = false;
        private static bool _isDirectorDaasSupportEnabled = false;
        private static bool _isdirectordaasdashboardv2Enabled = false;
        private static bool _isInteractiveSessionBreakdownEnabled = false;
        private static bool _isMachineConsolidationEnabled = false;
        private static bool _isHypervisorHealthEnabled = false;
        private static bool _isAutoReconnectBreakdownEnabled = false;
        /// <summary>
        /// These fields have no initializer, but as static bools they also start false, the same as
        /// the fields given an explicit false.
        /// </summary>
        private static bool _isPerformanceAnalyticsEnabled;
        private static bool _isInfrastructureAnalyticsEnabled;
        private static bool _isUXVdaPayloadDataIngestionEnabled;
        private static bool _isAppOpDataIngestionEnabled;
        private static bool _isOpDataIngestionEnabled;
        private static bool _isCvadCspSupportEnabled = false;

        /// <summary>
        /// Derived from ServiceSettings inside IsMultitenantEnabled, not from the feature table.
        /// Both read false until that property has been evaluated once.
        /// </summary>
        private static bool _isSingleVirtualSiteEnabled=false;
        private static bool _isMultipleVirtualSitesEnabled=false;
        /// <summary>
        /// Site details captured during the refill and returned by GetSiteName, GetSiteId and
        /// GetSiteVersion in non-multitenant mode. siteName and siteVersion stay null, and siteId
        /// stays Guid.Empty, until the matching refill call succeeds.
        /// </summary>
        private static string siteName;
        private static Guid siteId;
        private static string siteVersion;

        #region Feature Names
        /// <summary>
        /// Each constant is both the string sent to IsFeatureEnabled and a case label in
        /// CheckCurrentSupport's switch. A C# string switch compares exactly, including letter
        /// case, so callers must pass these constants. A name that differs only in case falls to
        /// the default and reads as disabled.
        /// </summary>
        public const string ApplicationMonitorData = "ApplicationMonitorData";
        public const string DesktopUsageMonitorData = "DesktopUsage";
        public const string HistoricalMonitorData = "HistoricalMonitorData";
        public const string AlertsMonitorData = "ProactiveNotifications";
        public const string LogOnPerformanceV2MonitorData = "LogOnPerformanceV2";
        public const string ResourceMonitorData = "ResourceUtilization";
        public const string AlertsMonitorDataV2 = "ProactiveNotificationsV2";
        public const string OneMonthMonitorDataRetention = "OneMonthMonitorDataRetention";
        public const string DiskMonitorData = "DiskUtilization";
        public const string AppCentricTroubleshooting = "AppCentricTroubleshooting";
        public const string ApplicationFailureData = "ApplicationLaunchFailureTracking";
        public const string ApplicationDashboardData = "ApplicationDashboard";
        public const string FmaDACloudDirector = "FmaDaCloudDirector";
        /// <summary>
        /// Some values are all lower case and others mixed case. Each value is both sent to the
        /// service and matched in the switch, so editing a spelling changes both uses at once.
        /// </summary>
        public const string MultitenantAdmin = "multitenantadmin";
        public const string MultitenantSite = "multitenantsite";
        public const string EventHubIntegration = "citrixeventhubintegrationwithmonitoringservice";
        public const string CloudAlertIntegration = "directorcloudalerts";
        public const string AppUsagePrediction = "AppUsagePrediction";
        public const string ApplicationProbing = "ApplicationProbing";
        public const string DesktopProbing = "DesktopProbing";

        /// <summary>
        /// The names from here on are queried and matched the same way. Adding a feature takes four
        /// edits: a constant, a cache field, a CallAndRetry block in the refill and a case in the
        /// switch.
        /// </summary>
        public const string InteractiveSessionBreakdown = "interactivesessionbreakdown";
        public const string MachineConsolidation = "machineconsolidation";
        public const string MonitorMicroService = "monitormicroservice";
        public const string HypervisorHealth = "HypervisorHealth";
        public const string SmartScaleMonitoring = "SmartScaleMonitoring";
        public const string RdsAutoScaling = "rdsautoscaling";
        public const string DirectorDaasSupport = "DirectorDaasSupport";
        public const string DirectorDaasDashboardv2 = "directordaasdashboardv2";
        public const string AutoReconnectBreakdown = "AutoReconnectBreakdown";
        public const string PerformanceAnalytics = "performanceanalytics";
        public const string InfrastructureAnalytics = "infrastructureanalytics";
        public const string UXVdaPayloadDataIngestion = "uxvdapayloaddataingestion";
        public const string AppOpDataIngestion = "appopdataingestion";
        public const string OpDataIngestion = "opdataingestion";
        public const string CvadCspSupport = "CVADCSPSupport";
        #endregion

        #region Properties
        /// <summary>
        /// True when the service runs under a virtual site manager in either single-tenant or
        /// multi-tenant mode. That answer decides, for every method below, whether to delegate to
        /// the caller's IVirtualSiteFeatureCheck or to use the local cache.
        /// </summary>
        public static bool IsMultitenantEnabled
        {
            get
            {
                // The mode is read once and memoised. The two virtual-site flags are set here as a
                // side effect, which is why IsSingleVirtualSiteEnabled and
                // IsMultipleVirtualSiteEnabled depend on this property having run first.
                if (_isMultitenantMonitorService == null)
                {
                    // Each flag compares the configured mode with one enum value, so at most one
                    // of the two can be true. Any other mode leaves both false.
                    _isSingleVirtualSiteEnabled =
                        Fma.Sdk.ServiceCommon.Settings.ServiceSettings.Instance.VirtualSiteManagerMode ==
                        Fma.Sdk.ServiceCommon.VirtualSiteManagerMode.SingleTenant;
                    _isMultipleVirtualSitesEnabled =
                        Fma.Sdk.ServiceCommon.Settings.ServiceSettings.Instance.VirtualSiteManagerMode ==
                        Fma.Sdk.ServiceCommon.VirtualSiteManagerMode.MultiTenant;

                    // Example: mode SingleTenant gives single true and multiple false, so the
                    // result is true. A mode matching neither value gives false, and the service
                    // takes the cached Config-service path.
                    _isMultitenantMonitorService = _isSingleVirtualSiteEnabled || _isMultipleVirtualSitesEnabled;
                }

                // Value cannot throw here, because the branch above assigns a bool whenever the
                // field is null.
                return _isMultitenantMonitorService.Value;
            }
        }

        /// <summary>
        /// Returns the flag set inside IsMultitenantEnabled. It reads false if that property has
        /// never been evaluated, even when the mode is SingleTenant.
        /// </summary>
        public static bool IsSingleVirtualSiteEnabled
        {
            get
            {
                return _isSingleVirtualSiteEnabled;
            }
        }
        /// <summary>
        /// Has the same dependency on IsMultitenantEnabled as the property above, here for the
        /// MultiTenant mode.
        /// </summary>
        public static bool IsMultipleVirtualSiteEnabled
        {
            get
            {
                return _isMultipleVirtualSitesEnabled;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Initializes the Inter Service Manager, required for point-in-time Feature Checks against Configuration Service.
        /// </summary>
        public static void InitializeInterServiceManager(IInterServiceManager interServiceManager, IRegistrationStateCheck logicInstance)
        {
            // Only stores the two references; nothing is validated or called, and a later call
            // replaces both. The refill in CheckCurrentSupport reads them each time it runs, so a
            // replacement takes effect at the next stale check.
            _interServiceManager = interServiceManager;
                _serviceLogic = logicInstance;
        }

        /// <summary>
        /// Checks the Configuration Service Feature Table for support against a feature name.
        /// The Feature Table is cached unless it becomes stale.
        /// </summary>
        /// <param name="featureToCheck">The feature to be checked.</param>
        /// <returns>True if the feature is supported; false if the feature is unsupported or the Feature Check fails.</returns>
        public static bool CheckCurrentSupport(string featureToCheck, IVirtualSiteFeatureCheck mtFeatureCheck =null, string customerId = null)
        {
            // Multitenant mode skips the cache, the lock and the switch entirely. The answer comes
            // from the per-site checker on every call.
            if (IsMultitenantEnabled)
            {
                // A missing per-site checker returns false instead of throwing, unlike GetSiteId,
                // GetSiteName and GetSiteVersion.
                if(mtFeatureCheck == null)
                    return false;
                // This is the only path that forwards customerId. The non-multitenant path below
                // ignores both optional arguments.
                return mtFeatureCheck.FeatureCheck.CheckCurrentSupport(featureToCheck, customerId);
            }
            else
            {
                // Double-checked locking. The unlocked test lets callers with a fresh cache skip
                // the lock. The second test inside the lock stops threads that queued behind a
                // refill from running another refill straight after it.
                if (CacheIsStale)
                {
                    lock (LockObject)
                    {
                        if (CacheIsStale)
                        {
                            // The client is created outside the try block, so an exception while
                            // obtaining it is not handled by the catch below and reaches the
                            // caller.
                            var client = _interServiceManager.GetClient<IFeatureChecksApi>("Config", "FeatureChecks", 1, 1);
                            // Each query is made through its own CallAndRetry call, in the order
                            // written. The first exception to escape one of them skips every later
                            // query. Fields already refreshed keep their new values, and the rest
                            // keep what they held before.
                            try
                            {
                                client.CallAndRetry((featureCheck) =>
                                {
                                    // This pattern repeats below: read one flag, store it, then
                                    // trace it. The store happens only after IsFeatureEnabled
                                    // returns, so a throw leaves the old value in place.
                                    _isApplicationFailureDataEnabled = featureCheck.IsFeatureEnabled(ApplicationFailureData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", ApplicationFailureData,
                                        _isApplicationFailureDataEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isApplicationMonitorDataEnabled = featureCheck.IsFeatureEnabled(ApplicationMonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", ApplicationMonitorData,
                                        _isApplicationMonitorDataEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isAppCentricTroubleshootingEnabled = featureCheck.IsFeatureEnabled(AppCentricTroubleshooting);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", AppCentricTroubleshooting,
                                        _isAppCentricTroubleshootingEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isDesktopUsageMonitorDataEnabled = featureCheck.IsFeatureEnabled(DesktopUsageMonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", DesktopUsageMonitorData,
                                        _isDesktopUsageMonitorDataEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isHistoricalMonitorDataEnabled = featureCheck.IsFeatureEnabled(HistoricalMonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", HistoricalMonitorData,
                                        _isHistoricalMonitorDataEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isAlertsMonitorDataEnabled = featureCheck.IsFeatureEnabled(AlertsMonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", AlertsMonitorData,
                                        _isAlertsMonitorDataEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isOneMonthDataRetentionEnabled = featureCheck.IsFeatureEnabled(OneMonthMonitorDataRetention);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", OneMonthMonitorDataRetention,
                                        _isOneMonthDataRetentionEnabled);
                                });
                                // Three features share one CallAndRetry call here. If the second
                                // query throws, the first value has already been stored and the
                                // third query is not made.
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isResourceMonitorDataEnabled = featureCheck.IsFeatureEnabled(ResourceMonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", ResourceMonitorData,
                                        _isResourceMonitorDataEnabled);
                                    _isAlertsMonitorDataV2Enabled = featureCheck.IsFeatureEnabled(AlertsMonitorDataV2);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", AlertsMonitorDataV2,
                                        _isAlertsMonitorDataV2Enabled);
                                    _isLogOnPerformanceV2DataEnabled = featureCheck.IsFeatureEnabled(LogOnPerformanceV2MonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", LogOnPerformanceV2MonitorData, _isLogOnPerformanceV2DataEnabled);
                                });
                                // Site information is fetched in the middle of the sequence. A
                                // failure in any earlier feature query leaves siteName and siteId
                                // at their previous values.
                                client.CallAndRetry((featureCheck) =>
                                {
                                    // GetSiteInfo returns the name and gives the id through an out
                                    // parameter. siteId is copied from the local only after the
                                    // call returns, so a throw leaves the previous id intact.
                                    Guid tempSiteId = Guid.Empty;
                                    siteName = featureCheck.GetSiteInfo(out tempSiteId);
                                    siteId = tempSiteId;
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("GetSiteInfo result for site name '{0}'", siteName);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    string version;
                                    string workload;
                                    string licenseServerAddress;
                                    string connectorVersion;
                                    string edition;
                                    int licenseServerPort;
                                    // GetLicenseInfo gives six values, but only version is kept,
                                    // as siteVersion. The workload, licence server address,
                                    // edition, connector version and port are discarded.
                                    featureCheck.GetLicenseInfo(out workload, out version, out licenseServerAddress, out edition, out connectorVersion, out licenseServerPort);
                                    siteVersion = version;
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("GetSiteVersion result for site  '{0}'", version);
                                });
                                // The remaining feature queries follow the same store-then-trace
                                // pattern. They run only if every call above completed without an
                                // exception escaping.
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isDiskMonitorDataEnabled = featureCheck.IsFeatureEnabled(DiskMonitorData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", DiskMonitorData,
                                        _isDiskMonitorDataEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isApplicationDashboardEnabled = featureCheck.IsFeatureEnabled(ApplicationDashboardData);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", ApplicationDashboardData,
                                        _isApplicationDashboardEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isMultitenantAdmin = featureCheck.IsFeatureEnabled(MultitenantAdmin);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", MultitenantAdmin,
                                        _isMultitenantAdmin);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isMultitenantSite = featureCheck.IsFeatureEnabled(MultitenantSite);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", MultitenantSite,
                                        _isMultitenantSite);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isEventHubIntegrationEnabled = featureCheck.IsFeatureEnabled(EventHubIntegration);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", EventHubIntegration,
                                        _isEventHubIntegrationEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isCloudAlertIntegrationEnabled = featureCheck.IsFeatureEnabled(CloudAlertIntegration);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", CloudAlertIntegration,
                                        _isCloudAlertIntegrationEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isAppUsagePredictionEnabled = featureCheck.IsFeatureEnabled(AppUsagePrediction);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", AppUsagePrediction,
                                        _isAppUsagePredictionEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isFmaDaCloudDirectorEnabled = featureCheck.IsFeatureEnabled(FmaDACloudDirector);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", FmaDACloudDirector,
                                        _isFmaDaCloudDirectorEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isApplicationProbingEnabled = featureCheck.IsFeatureEnabled(ApplicationProbing);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", ApplicationProbing,
                                        _isApplicationProbingEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isMonitorMicroServiceEnabled = featureCheck.IsFeatureEnabled(MonitorMicroService);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", MonitorMicroService,
                                        _isMonitorMicroServiceEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isInteractiveSessionBreakdownEnabled = featureCheck.IsFeatureEnabled(InteractiveSessionBreakdown);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", InteractiveSessionBreakdown,
                                        _isInteractiveSessionBreakdownEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isMachineConsolidationEnabled = featureCheck.IsFeatureEnabled(MachineConsolidation);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", MachineConsolidation,
                                        _isMachineConsolidationEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isHypervisorHealthEnabled = featureCheck.IsFeatureEnabled(HypervisorHealth);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", HypervisorHealth,
                                        _isHypervisorHealthEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isAutoReconnectBreakdownEnabled = featureCheck.IsFeatureEnabled(AutoReconnectBreakdown);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", AutoReconnectBreakdown,
                                        _isAutoReconnectBreakdownEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isSmartScaleMonitoringEnabled = featureCheck.IsFeatureEnabled(SmartScaleMonitoring);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", SmartScaleMonitoring,
                                        _isSmartScaleMonitoringEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isDesktopProbingEnabled = featureCheck.IsFeatureEnabled(DesktopProbing);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", DesktopProbing,
                                        _isDesktopProbingEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isRdsAutoScalingEnabled = featureCheck.IsFeatureEnabled(RdsAutoScaling);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", RdsAutoScaling,
                                        _isRdsAutoScalingEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isDirectorDaasSupportEnabled = featureCheck.IsFeatureEnabled(DirectorDaasSupport);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", DirectorDaasSupport,
                                        _isDirectorDaasSupportEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isdirectordaasdashboardv2Enabled = featureCheck.IsFeatureEnabled(DirectorDaasDashboardv2);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                                        "Feature check result for '{0}' = {1}", DirectorDaasDashboardv2,
                                        _isdirectordaasdashboardv2Enabled);
                                });
                                // These later blocks trace on a single line but behave the same
                                // way as the blocks above.
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isPerformanceAnalyticsEnabled = featureCheck.IsFeatureEnabled(PerformanceAnalytics);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", PerformanceAnalytics, _isPerformanceAnalyticsEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isInfrastructureAnalyticsEnabled = featureCheck.IsFeatureEnabled(InfrastructureAnalytics);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", InfrastructureAnalytics, _isInfrastructureAnalyticsEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isUXVdaPayloadDataIngestionEnabled = featureCheck.IsFeatureEnabled(UXVdaPayloadDataIngestion);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", UXVdaPayloadDataIngestion, _isUXVdaPayloadDataIngestionEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isAppOpDataIngestionEnabled = featureCheck.IsFeatureEnabled(AppOpDataIngestion);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AppOpDataIngestion, _isAppOpDataIngestionEnabled);
                                });
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isOpDataIngestionEnabled = featureCheck.IsFeatureEnabled(OpDataIngestion);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", OpDataIngestion, _isOpDataIngestionEnabled);
                                });
                                // This is the last query in the sequence. After it, control leaves
                                // the try block and goes on to the timestamp check.
                                client.CallAndRetry((featureCheck) =>
                                {
                                    _isCvadCspSupportEnabled = featureCheck.IsFeatureEnabled(CvadCspSupport);
                                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", CvadCspSupport, _isCvadCspSupportEnabled);
                                });


                            }
                            catch (Exception ex)
                            {
                                // Any failure is logged and swallowed, so the caller still gets an
                                // answer from the switch below, taken from whatever the fields
                                // hold. An InitializationException is logged with a short message
                                // instead of the full exception text.
                                StaticLogHelper<InfrastructureLogSourceFactory>
                                    .TraceErr("Failed to perform a Feature Check for " + featureToCheck + " " + (ex is InitializationException
                                       ? "because the inter-service manager is not initialized."
                                       : ex.ToString()));
                            }

                            // The timestamp moves only when the registration check exists and
                            // reports a configured site, and it moves even if a query above
                            // failed. A failed refill therefore still delays the next attempt by
                            // five minutes, while an unconfigured site refills on every call.
                            if (_serviceLogic != null && _serviceLogic.IsRegistrationStateSiteConfigured)
                            {
                                LastCheckTime = DateTime.UtcNow;
                            }
                        }
                    }
                }

                // Maps the requested name to its cached flag. Callers that find the cache fresh
                // reach here without touching the service.
                switch (featureToCheck)
                {

                    case ApplicationFailureData:
                        return _isApplicationFailureDataEnabled;
                    case ApplicationMonitorData:
                        return _isApplicationMonitorDataEnabled;
                    case DesktopUsageMonitorData:
                        return _isDesktopUsageMonitorDataEnabled;
                    case HistoricalMonitorData:
                        return _isHistoricalMonitorDataEnabled;
                    case AlertsMonitorData:
                        return _isAlertsMonitorDataEnabled;
                    case LogOnPerformanceV2MonitorData:
                        return _isLogOnPerformanceV2DataEnabled;
                    case ResourceMonitorData:
                        return _isResourceMonitorDataEnabled;
                    case AlertsMonitorDataV2:
                        return _isAlertsMonitorDataV2Enabled;
                    case OneMonthMonitorDataRetention:
                        return _isOneMonthDataRetentionEnabled;
                    case DiskMonitorData:
                        return _isDiskMonitorDataEnabled;
                    case AppCentricTroubleshooting:
                        return _isAppCentricTroubleshootingEnabled;
                    case FmaDACloudDirector:
                        return _isFmaDaCloudDirectorEnabled;
                    case MultitenantAdmin:
                        return _isMultitenantAdmin;
                    case MultitenantSite:
                        return _isMultitenantSite;
                    case EventHubIntegration:
                        return _isEventHubIntegrationEnabled;
                    case ApplicationDashboardData:
                        return _isApplicationDashboardEnabled;
                    case AppUsagePrediction:
                        return _isAppUsagePredictionEnabled;
                    case ApplicationProbing:
                        return _isApplicationProbingEnabled;
                    case InteractiveSessionBreakdown:
                        return _isInteractiveSessionBreakdownEnabled;
                    case MonitorMicroService:
                        return _isMonitorMicroServiceEnabled;
                    case MachineConsolidation:
                        return _isMachineConsolidationEnabled;
                    case HypervisorHealth:
                        return _isHypervisorHealthEnabled;
                    case CloudAlertIntegration:
                         return _isCloudAlertIntegrationEnabled;
                    case SmartScaleMonitoring:
                        return _isSmartScaleMonitoringEnabled;
                    case RdsAutoScaling:
                        return _isRdsAutoScalingEnabled;
                    case DirectorDaasSupport:
                        return _isDirectorDaasSupportEnabled;
                    case DirectorDaasDashboardv2:
                        return _isdirectordaasdashboardv2Enabled;
                    case AutoReconnectBreakdown:
                        return _isAutoReconnectBreakdownEnabled;
                    case DesktopProbing:
                        return _isDesktopProbingEnabled;
                    case PerformanceAnalytics:
                        return _isPerformanceAnalyticsEnabled;
                    case InfrastructureAnalytics:
                        return _isInfrastructureAnalyticsEnabled;
                    case UXVdaPayloadDataIngestion:
                        return _isUXVdaPayloadDataIngestionEnabled;
                    case AppOpDataIngestion:
                        return _isAppOpDataIngestionEnabled;
                    case OpDataIngestion:
                        return _isOpDataIngestionEnabled;
                    case CvadCspSupport:
                        return _isCvadCspSupportEnabled;

                    // Unknown names, misspellings, case variants and the "TriggerCacheRefresh"
                    // marker used by the site accessors all return false here.
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// Retrieves the Guid of the site ID.
        /// If the feature is not supported or if the Feature Check fails, returns Guid.Empty.
        /// </summary>
        /// <returns>The site ID; Guid.Empty otherwise.</returns>
        public static Guid GetSiteId(this IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // In multitenant mode a null checker throws ArgumentNullException instead of returning
            // Guid.Empty.
            if (IsMultitenantEnabled)
            {
                if (mtFeatureCheck == null)
                    throw new ArgumentNullException("mtFeatureCheck", "Failed in featurecheck GetSiteId. Reason IVirtualSiteFeatureCheck is null");
                return mtFeatureCheck.FeatureCheck.GetSiteId();
            }
            else
            {
                // "TriggerCacheRefresh" matches no case, so this call only refills the cache when
                // it is stale, and its false result is discarded. The cached siteId is returned,
                // which is Guid.Empty if no GetSiteInfo call has succeeded yet.
                CheckCurrentSupport("TriggerCacheRefresh");
                return siteId;
            }
        }

        /// <summary>
        /// Retrieves the site name.
        /// If the feature is not supported or if the Feature Check fails, returns a null string instead.
        /// </summary>
        /// <returns>A string containing the site name; null instead.</returns>
        public static string GetSiteName(this IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // In multitenant mode the name comes from the per-site checker, and a null checker
            // throws instead of returning null.
            if (IsMultitenantEnabled)
            {
                if (mtFeatureCheck == null)
                    throw new ArgumentNullException("mtFeatureCheck", "Failed in featurecheck GetSiteName. Reason IVirtualSiteFeatureCheck is null");
                return mtFeatureCheck.FeatureCheck.GetSiteName();
            }
            else
            {
                // Refills the cache when stale, then returns siteName. It is null until a
                // GetSiteInfo call has completed, and keeps its earlier value if a later refill
                // fails.
                CheckCurrentSupport("TriggerCacheRefresh");
                return siteName;
            }
        }
        /// <summary>
        /// Retrieves the site version.
        /// If the feature is not supported or if the Feature Check fails, returns a null string instead.
        /// </summary>
        /// <returns>A string containing the site version; null otherwise.</returns>
        public static string GetSiteVersion(IVirtualSiteFeatureCheck mtFeatureCheck)
        {

            // GetSiteVersion is declared without the this modifier, so unlike GetSiteId and
            // GetSiteName it is called as a plain static method. A null checker still throws in
            // multitenant mode.
            if (IsMultitenantEnabled)
            {
                if (mtFeatureCheck == null)
                    throw new ArgumentNullException("mtFeatureCheck", "Failed in featurecheck GetSiteVersion. Reason IVirtualSiteFeatureCheck is null");
                return mtFeatureCheck.FeatureCheck.GetSiteVersion();
            }
            else
            {
                // Refills the cache when stale, then returns the version kept from GetLicenseInfo,
                // or null if no such call has succeeded yet.
                CheckCurrentSupport("TriggerCacheRefresh");
                return siteVersion;
            }
        }

        /// <summary>
        /// Checks if the Fma DA Cloud Director feature is enabled or not.
        /// </summary>
        /// <returns>True/False if the Fma DA Cloud Director is enabled/disabled</returns>
        public static bool IsFmaDACloudDirectorEnabled(string customerId, IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // Passes the FmaDaCloudDirector name and the checker to CheckCurrentSupport. In
            // multitenant mode a null checker gives false. Otherwise the cached flag is returned,
            // refilled first if stale.
            return CheckCurrentSupport(FmaDACloudDirector, mtFeatureCheck);
        }

        /// <summary>
        /// Determines if Machine Consolidation is enabled.
        /// </summary>
        /// <returns>True/False if Machine Consolidation is supported or not.</returns>
        public static bool IsMachineConsolidationEnabled(string customerId, IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // Goes through CheckCurrentSupport with the machine consolidation name, under the same
            // multitenant and cache rules as the other wrappers.
            return CheckCurrentSupport(MachineConsolidation, mtFeatureCheck);
        }

        /// <summary>
        /// Checks if the CloudAlerts feature is enabled or not.
        /// </summary>
        /// <returns>True/False if the CloudAlerts feature is enabled/disabled</returns>
        public static bool IsCloudAlertsEnabled(string customerId, IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // Goes through CheckCurrentSupport with the cloud alerts name. The cached flag is
            // false until a refill has read it successfully.
            return CheckCurrentSupport(CloudAlertIntegration, mtFeatureCheck);
        }

        /// <summary>
        /// Check if Hypervisor health data can be fetched from CloudConnectorDirector.
        /// </summary>
        /// <returns>True if Hypervisor health data can be fetched from CloudConnectorDirector</returns>
        public static bool IsHypervisorHealthEnabled(string customerId, IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // Goes through CheckCurrentSupport with the hypervisor health name. The result comes
            // from the per-site checker or from the five-minute cache.
            return CheckCurrentSupport(HypervisorHealth, mtFeatureCheck);
        }

        /// <summary>
        /// Checks if the AutoReconnect feature is enabled or not.
        /// </summary>
        /// <returns>True/False</returns>
        public static bool IsAutoReconnectBreakdownEnabled(string customerId, IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // Goes through CheckCurrentSupport with the auto-reconnect breakdown name. A null
            // checker in multitenant mode gives false instead of an exception.
            return CheckCurrentSupport(AutoReconnectBreakdown, mtFeatureCheck);
        }

        /// <summary>
        /// Checks if DesktopProbing is enabled.
        /// </summary>
        /// <returns>Returns true/false if the Desktop probing is enabled or not.</returns>
        public static bool IsDesktopProbingEnabled(string customerId, IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            // Goes through CheckCurrentSupport with the desktop probing name. In non-multitenant
            // mode this query can trigger a full refill of every cached flag when the cache is
            // stale.
            return CheckCurrentSupport(DesktopProbing, mtFeatureCheck);
        }
        #endregion
    }
}
