/*
 * Answers whether named features are enabled for a site by caching results fetched from a
 * feature-check service through the inter-service manager. CheckCurrentSupport is the single entry
 * point. When the cache is older than five minutes, it takes a lock, re-checks staleness, and
 * refreshes every cached flag and the site name, id and version through one client. It then maps
 * the requested name to its cached flag. The refresh timestamp advances only after the injected
 * registration-state check reports the site as configured, so until then every call fetches again.
 * GetSiteName, GetSiteId and GetSiteVersion go through the same refresh path before returning
 * their cached values.
 */
using Obrotro.Monitor.Common;
using System;

namespace Obrotro.Monitor.InterService
{
    /// <summary>
    /// Holds one cached bool per feature constant plus the site details. All of these are instance
    /// fields, so each instance keeps, refreshes and times its own cache independently of any other
    /// instance.
    /// </summary>
    public class VirtualSiteFeatureCheck
    {
        /// <summary>
        /// Source of the feature-check client. It is stored as given and used only inside the
        /// locked refresh block of CheckCurrentSupport.
        /// </summary>
        private Fma.Sdk.InterServiceManager.IInterServiceManager _interServiceManager;
        /// <summary>
        /// Guards the refresh so that only one thread at a time fetches and writes the cached
        /// flags, site details and LastCheckTime.
        /// </summary>
        private readonly object LockObject = new object();
        /// <summary>
        /// Maximum age of the cache. A refresh is due once strictly more than five minutes have
        /// passed since the last recorded check.
        /// </summary>
        private readonly TimeSpan FeatureCheckFrequency = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always finds the cache stale and performs
        /// a fetch. It is written only inside the lock, and only when the site reports as
        /// configured.
        /// </summary>
        private DateTime LastCheckTime = DateTime.MinValue;
        /// <summary>
        /// Uses a strict greater-than. If LastCheckTime is 10:00:00 UTC, a call at 10:05:00 still
        /// uses the cache and a call at 10:05:01 refreshes it. With MinValue the difference is
        /// roughly two thousand years, which a TimeSpan holds without overflow, so the result is
        /// stale.
        /// </summary>
        private bool CacheIsStale { get { return DateTime.UtcNow - LastCheckTime > FeatureCheckFrequency; } }

        /// <summary>
        /// Service logic i.e MonitorRepositoryServiceLogic or MonitorServiceLogic 
        /// </summary>
        private IRegistrationStateCheck _serviceLogic;

        /// <summary>
        /// Set from the return value of GetSiteInfo during a refresh. It stays null until one such
        /// call returns normally.
        /// </summary>
        private string siteName;
        /// <summary>
        /// Copied from the out value of GetSiteInfo. It stays Guid.Empty until a refresh gets that
        /// far.
        /// </summary>
        private Guid siteId;
        /// <summary>
        /// Taken from the version out value of GetLicenseInfo. The other license outputs of that
        /// call are not kept anywhere.
        /// </summary>
        private string siteVersion;

        /// <summary>
        /// These are the feature names sent to the feature-check service and the only names
        /// CheckCurrentSupport recognises. Matching in the switch is exact and case-sensitive, so
        /// callers should pass these constants rather than literals. The values mix casing styles.
        /// Changing one changes both what is asked of the service and what callers must pass.
        /// </summary>
        public const string ApplicationMonitorData = "ApplicationMonitorData";
        public const string DesktopUsageMonitorData = "DesktopUsage";
        public const string HistoricalMonitorData = "HistoricalMonitorData";
        public const string AlertsMonitorData = "ProactiveNotifications";
        /// <summary>
        /// Fetched in the same service call as ResourceMonitorData and AlertsMonitorDataV2, not in
        /// a call of its own.
        /// </summary>
        public const string LogOnPerformanceV2MonitorData = "LogOnPerformanceV2";
        public const string ResourceMonitorData = "ResourceUtilization";
        public const string AlertsMonitorDataV2 = "ProactiveNotificationsV2";
        public const string OneMonthMonitorDataRetention = "OneMonthMonitorDataRetention";
        public const string DiskMonitorData = "DiskUtilization";
        public const string AppCentricTroubleshooting = "AppCentricTroubleshooting";
        public const string ApplicationFailureData = "ApplicationLaunchFailureTracking";
        public const string ApplicationDashboardData = "ApplicationDashboard";
        public const string ODataCloudAuth = "odatacloudauth";
        public const string FmaDACloudDirector = "FmaDaCloudDirector";
        public const string MultitenantAdmin = "multitenantadmin";
        public const string MultitenantSite = "multitenantsite";
        public const string EventHubIntegration = "citrixeventhubintegrationwithmonitoringservice";
        public const string CloudAlertIntegration = "directorcloudalerts";
        public const string AppUsagePrediction = "AppUsagePrediction";
        public const string MonitorMicroService = "monitormicroservice";
        public const string ApplicationProbing = "ApplicationProbing";
        public const string DesktopProbing = "DesktopProbing";
        public const string InteractiveSessionBreakdown = "interactivesessionbreakdown";
        public const string MachineConsolidation = "machineconsolidation";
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
        public const string CvadCspSupport = "CVADCSPSupport";

        /// <summary>
        /// This method creates a new object of VirtualSiteFeatureCheck class
        /// </summary>
        /// <param name="interServiceManager"></param>
        /// <param name="logicInstance"></param>
        public VirtualSiteFeatureCheck(Fma.Sdk.InterServiceManager.IInterServiceManager interServiceManager,
                                                             IRegistrationStateCheck logicInstance)
        {
            // Only stores the dependencies; no service call happens until the first
            // CheckCurrentSupport or site getter call. A null logicInstance is accepted, but then
            // LastCheckTime never advances and every call refreshes.
            _interServiceManager = interServiceManager;
            _serviceLogic = logicInstance;
        }

        /// <summary>
        /// This method checks whether the CurrentSupport
        /// </summary>
        /// <param name="featureToCheck"></param>
        /// <returns></returns>
        public bool CheckCurrentSupport(string featureToCheck, string customerId = null)
        {
            // Fast path: when the cache is fresh, no lock is taken and the switch below reads the
            // cached flags directly.
            if (CacheIsStale)
            {
                // Serialises refreshes. Threads that arrive while a refresh is running block here
                // until it finishes, including all of its sequential service calls.
                lock (LockObject)
                {
                    // Re-checked inside the lock because another thread may have finished a
                    // refresh while this one waited. Without it, each waiting thread would repeat
                    // the full fetch even though the cache was just renewed.
                    if (CacheIsStale)
                    {
                        string topic = "Config";
                        // A new client is obtained on every refresh, and every call below goes
                        // through it one after another.
                        var client = _interServiceManager.GetClient<Obrotro.InterService.Ccs.IFeatureChecksApi>(topic, "FeatureChecks", 1, 1);

                        // One try covers every call. An exception escaping any CallAndRetry
                        // therefore skips all later calls. Flags fetched before it hold new
                        // values, and the rest keep their previous values, which are false before
                        // the first successful fetch.
                        try
                        {
                            // Each call fetches one flag and traces its result, so the log shows
                            // how far a refresh got before any failure.
                            client.CallAndRetry(featureCheck =>
                            {
                                // Each lambda writes straight into an instance field. If a lambda
                                // runs more than once, the later result simply overwrites the
                                // earlier one.
                                _isApplicationFailureDataEnabled = featureCheck.IsFeatureEnabled(ApplicationFailureData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", ApplicationFailureData, _isApplicationFailureDataEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isApplicationMonitorDataEnabled = featureCheck.IsFeatureEnabled(ApplicationMonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", ApplicationMonitorData, _isApplicationMonitorDataEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isAppCentricTroubleshootingEnabled = featureCheck.IsFeatureEnabled(AppCentricTroubleshooting);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AppCentricTroubleshooting, _isAppCentricTroubleshootingEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isDesktopUsageMonitorDataEnabled = featureCheck.IsFeatureEnabled(DesktopUsageMonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", DesktopUsageMonitorData, _isDesktopUsageMonitorDataEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isHistoricalMonitorDataEnabled = featureCheck.IsFeatureEnabled(HistoricalMonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", HistoricalMonitorData, _isHistoricalMonitorDataEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isAlertsMonitorDataEnabled = featureCheck.IsFeatureEnabled(AlertsMonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AlertsMonitorData, _isAlertsMonitorDataEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isOneMonthDataRetentionEnabled = featureCheck.IsFeatureEnabled(OneMonthMonitorDataRetention);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", OneMonthMonitorDataRetention, _isOneMonthDataRetentionEnabled);
                            });

                            // This lambda fetches three flags in turn. If the second or third
                            // lookup throws, the flags assigned earlier in the same lambda already
                            // hold their new values.
                            client.CallAndRetry(featureCheck =>
                            {
                                _isResourceMonitorDataEnabled = featureCheck.IsFeatureEnabled(ResourceMonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", ResourceMonitorData, _isResourceMonitorDataEnabled);

                                _isAlertsMonitorDataV2Enabled = featureCheck.IsFeatureEnabled(AlertsMonitorDataV2);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AlertsMonitorDataV2, _isAlertsMonitorDataV2Enabled);

                                _isLogOnPerformanceV2DataEnabled = featureCheck.IsFeatureEnabled(LogOnPerformanceV2MonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", LogOnPerformanceV2MonitorData, _isLogOnPerformanceV2DataEnabled);
                            });

                            // Site details are refreshed in the same cycle as the feature flags,
                            // which is why the site getters trigger CheckCurrentSupport.
                            client.CallAndRetry(featureCheck =>
                            {
                                // The out value lands in a local first. Both siteName and siteId
                                // change only when GetSiteInfo returns normally, so a throw leaves
                                // both with their previous values.
                                Guid temp = Guid.Empty;
                                siteName = featureCheck.GetSiteInfo(out temp);
                                siteId = temp;
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("GetSiteInfo result for site name '{0}'", siteName);
                            });

                            // Runs after GetSiteInfo. A failure in the site lookup skips this call
                            // too, leaving siteVersion unchanged.
                            client.CallAndRetry(featureCheck =>
                            {
                                // Only licVersion is used; the site id, product code, license
                                // type, release type and duration outputs are dropped when the
                                // lambda ends.
                                featureCheck.GetLicenseInfo(out string tempSiteId, out string licVersion, out string licProductCode, out string licType, out string releaseType, out int siteDuration);
                                siteVersion = licVersion;
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("GetSiteVersion result for site  '{0}'", licVersion);
                            });

                            // Every feature fetched from here on depends on the site and license
                            // lookups above returning normally, because a throw there ends the
                            // sequence.
                            client.CallAndRetry(featureCheck =>
                            {
                                _isDiskMonitorDataEnabled = featureCheck.IsFeatureEnabled(DiskMonitorData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", DiskMonitorData, _isDiskMonitorDataEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isApplicationDashboardEnabled = featureCheck.IsFeatureEnabled(ApplicationDashboardData);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", ApplicationDashboardData, _isApplicationDashboardEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isMultitenantAdmin = featureCheck.IsFeatureEnabled(MultitenantAdmin);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", MultitenantAdmin, _isMultitenantAdmin);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isMultitenantSite = featureCheck.IsFeatureEnabled(MultitenantSite);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", MultitenantSite, _isMultitenantSite);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isEventHubIntegrationEnabled = featureCheck.IsFeatureEnabled(EventHubIntegration);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", EventHubIntegration, _isEventHubIntegrationEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isCloudAlertIntegrationEnabled = featureCheck.IsFeatureEnabled(CloudAlertIntegration);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", CloudAlertIntegration, _isCloudAlertIntegrationEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isAppUsagePredictionEnabled = featureCheck.IsFeatureEnabled(AppUsagePrediction);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AppUsagePrediction, _isAppUsagePredictionEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isFmaDaCloudDirectorEnabled = featureCheck.IsFeatureEnabled(FmaDACloudDirector);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", FmaDACloudDirector, _isFmaDaCloudDirectorEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isODataCloudAuthEnabled = featureCheck.IsFeatureEnabled(ODataCloudAuth);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", ODataCloudAuth, _isODataCloudAuthEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isApplicationProbingEnabled = featureCheck.IsFeatureEnabled(ApplicationProbing);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", ApplicationProbing, _isApplicationProbingEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isDesktopProbingEnabled = featureCheck.IsFeatureEnabled(DesktopProbing);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", DesktopProbing, _isDesktopProbingEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isMonitorMicroServiceEnabled = featureCheck.IsFeatureEnabled(MonitorMicroService);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", MonitorMicroService, _isMonitorMicroServiceEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isInteractiveSessionBreakdownEnabled = featureCheck.IsFeatureEnabled(InteractiveSessionBreakdown);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", InteractiveSessionBreakdown, _isInteractiveSessionBreakdownEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isMachineConsolidationEnabled = featureCheck.IsFeatureEnabled(MachineConsolidation);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", MachineConsolidation, _isMachineConsolidationEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isHypervisorHealthEnabled = featureCheck.IsFeatureEnabled(HypervisorHealth);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", HypervisorHealth, _isHypervisorHealthEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isAutoReconnectBreakdownEnabled = featureCheck.IsFeatureEnabled(AutoReconnectBreakdown);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AutoReconnectBreakdown, _isAutoReconnectBreakdownEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isSmartScaleMonitoringEnabled = featureCheck.IsFeatureEnabled(SmartScaleMonitoring);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", SmartScaleMonitoring, _isSmartScaleMonitoringEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isRdsAutoScalingEnabled = featureCheck.IsFeatureEnabled(RdsAutoScaling);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", RdsAutoScaling, _isRdsAutoScalingEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isDirectorDaasSupportEnabled = featureCheck.IsFeatureEnabled(DirectorDaasSupport);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", DirectorDaasSupport, _isDirectorDaasSupportEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isdirectordaasdashboardv2Enabled = featureCheck.IsFeatureEnabled(DirectorDaasDashboardv2);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", DirectorDaasDashboardv2, _isdirectordaasdashboardv2Enabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isPerformanceAnalyticsEnabled = featureCheck.IsFeatureEnabled(PerformanceAnalytics);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", PerformanceAnalytics, _isPerformanceAnalyticsEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isInfrastructureAnalyticsEnabled = featureCheck.IsFeatureEnabled(InfrastructureAnalytics);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", InfrastructureAnalytics, _isInfrastructureAnalyticsEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isUXVdaPayloadDataIngestionEnabled = featureCheck.IsFeatureEnabled(UXVdaPayloadDataIngestion);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", UXVdaPayloadDataIngestion, _isUXVdaPayloadDataIngestionEnabled);
                            });

                            client.CallAndRetry(featureCheck =>
                            {
                                _isAppOpDataIngestionEnabled = featureCheck.IsFeatureEnabled(AppOpDataIngestion);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", AppOpDataIngestion, _isAppOpDataIngestionEnabled);
                            });

                            // This is the last fetch in the sequence. A new feature needs a
                            // constant above, a call like this one, a backing field below and a
                            // case in the switch. If any of these is missing, CheckCurrentSupport
                            // returns false or a stale value for it.
                            client.CallAndRetry(featureCheck =>
                            {
                                _isCvadCspSupportEnabled = featureCheck.IsFeatureEnabled(CvadCspSupport);
                                Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Feature check result for '{0}' = {1}", CvadCspSupport, _isCvadCspSupportEnabled);
                            });
                        }
                        catch (Exception x)
                        {
                            // The log names the feature the caller asked for, even though the
                            // whole refresh was affected. An InitializationException is reported
                            // with a short message, and any other exception with its full text.
                            // Nothing is rethrown, so the method goes on to the timestamp check
                            // and returns cached values.
                            Fma.Sdk.Utilities.Logging.StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Failed to perform a Feature Check for " + featureToCheck + " "
                                + (x is Fma.Sdk.InterServiceManager.InitializationException ? "because the inter-service manager is not initialized." : x.ToString()));
                        }

                        // If Site is not yet configured, we should not update the LastCheckTime
                        if (_serviceLogic != null)
                        {
                            // With a null _serviceLogic or an unconfigured site, LastCheckTime
                            // stays put, so every later call refreshes again. When the site is
                            // configured, the timestamp is set even after a failed refresh, so
                            // partial or unchanged values are then served for the next five
                            // minutes.
                            if (_serviceLogic.IsRegistrationStateSiteConfigured)
                            {
                                // UTC is used here and in CacheIsStale, so the age comparison does
                                // not depend on local time zone or daylight-saving changes.
                                LastCheckTime = DateTime.UtcNow;
                            }
                        }
                    }
                }
            }

            // Runs after any refresh, outside the lock, and returns the cached flag for the
            // requested name. For example, DiskMonitorData ("DiskUtilization") returns
            // _isDiskMonitorDataEnabled, while the literal "diskutilization" matches no case and
            // reaches the final return.
            switch (featureToCheck)
            {
                // Each case pairs a constant with the field filled by the matching
                // IsFeatureEnabled call. Keep these pairs aligned with the assignments in the
                // refresh block, or a name will report another feature's flag.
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
                case ODataCloudAuth:
                    return _isODataCloudAuthEnabled;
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
                case DesktopProbing:
                    return _isDesktopProbingEnabled;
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
                case PerformanceAnalytics:
                    return _isPerformanceAnalyticsEnabled;
                case InfrastructureAnalytics:
                    return _isInfrastructureAnalyticsEnabled;
                case UXVdaPayloadDataIngestion:
                    return _isUXVdaPayloadDataIngestionEnabled;
                case AppOpDataIngestion:
                    return _isAppOpDataIngestionEnabled;
                case CvadCspSupport:
                    return _isCvadCspSupportEnabled;

            }
            // Unrecognised names fall through to false. This includes null, any casing variant,
            // and the "TriggerCacheRefresh" value used by the site getters.
            return false;
        }

        /// <summary>
        /// These default to false, which is what CheckCurrentSupport reports for any feature until
        /// a fetch for it succeeds. They are read without the lock by the switch above.
        /// </summary>
        private bool _isApplicationFailureDataEnabled;
        private bool _isApplicationMonitorDataEnabled;
        private bool _isDesktopUsageMonitorDataEnabled;
        private bool _isHistoricalMonitorDataEnabled;
        private bool _isAlertsMonitorDataEnabled;
        private bool _isLogOnPerformanceV2DataEnabled;
        private bool _isResourceMonitorDataEnabled;
        private bool _isAlertsMonitorDataV2Enabled;
        private bool _isAppUsagePredictionEnabled;
        private bool _isOneMonthDataRetentionEnabled;
        private bool _isDiskMonitorDataEnabled;
        private bool _isAppCentricTroubleshootingEnabled;
        private bool _isApplicationDashboardEnabled;
        private bool _isODataCloudAuthEnabled;
        private bool _isFmaDaCloudDirectorEnabled;
        private bool _isMultitenantAdmin;
        private bool _isMultitenantSite;
        private bool _isEventHubIntegrationEnabled;
        private bool _isCloudAlertIntegrationEnabled;
        private bool _isMonitorMicroServiceEnabled;
        private bool _isApplicationProbingEnabled;
        private bool _isDesktopProbingEnabled;
        private bool _isSmartScaleMonitoringEnabled;
        private bool _isRdsAutoScalingEnabled;
        private bool _isDirectorDaasSupportEnabled;
        private bool _isdirectordaasdashboardv2Enabled;
        private bool _isInteractiveSessionBreakdownEnabled;
        private bool _isMachineConsolidationEnabled;
        private bool _isHypervisorHealthEnabled;
        private bool _isAutoReconnectBreakdownEnabled;
        private bool _isPerformanceAnalyticsEnabled;
        private bool _isInfrastructureAnalyticsEnabled;
        private bool _isUXVdaPayloadDataIngestionEnabled;
        private bool _isAppOpDataIngestionEnabled;
        private bool _isCvadCspSupportEnabled;

        /// <summary>
        /// Get the SiteName
        /// </summary>
        /// <returns></returns>
        public string GetSiteName()
        {
            // "TriggerCacheRefresh" matches no feature constant, so the bool result is false and
            // ignored. The call is made only so that a stale cache is refreshed before the read.
            CheckCurrentSupport("TriggerCacheRefresh");
            // May still be null if no GetSiteInfo call has returned normally yet, for example when
            // the first refresh failed early.
            return siteName;
        }

        /// <summary>
        /// Get the SiteId
        /// </summary>
        /// <returns></returns>
        public Guid GetSiteId()
        {
            // Same refresh trigger as GetSiteName; the id and name come from the same GetSiteInfo
            // call, so they are updated together.
            CheckCurrentSupport("TriggerCacheRefresh");
            // Guid.Empty until GetSiteInfo has returned normally at least once.
            return siteId;
        }

        /// <summary>
        /// Get the SiteVersion
        /// </summary>
        /// <returns></returns>
        public string GetSiteVersion()
        {
            // Same refresh trigger. The version comes from a separate GetLicenseInfo call that
            // runs only after the site lookup succeeds.
            CheckCurrentSupport("TriggerCacheRefresh");
            // Null until a GetLicenseInfo call has returned normally.
            return siteVersion;
        }
    }
}
