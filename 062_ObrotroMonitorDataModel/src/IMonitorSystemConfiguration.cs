/*
 * Declares a read-only contract for the monitor system's tuning values, extending
 * IMonitorConfiguration with many integer settings and one boolean flag. Every member is a getter,
 * so code holding this interface can read values but never change them, and the implementing class
 * alone decides where they come from. Nothing here checks ranges, so zero or negative values pass
 * straight to whatever reads them. Units appear only in each name's suffix (Minutes, Hours, Days),
 * so callers must convert member by member.
 */
namespace Obrotro.Monitor.DataModel
{
    using System.Linq;

    /// <summary>
    /// An implementation must also satisfy IMonitorConfiguration, so one object can be passed
    /// wherever either interface is expected.
    /// </summary>
    public interface IMonitorSystemConfiguration : IMonitorConfiguration
    {
        /// <summary>
        /// Unlike most members below, this name has no unit suffix, so its unit is fixed only by
        /// the code that reads it.
        /// </summary>
        int PermissionsCacheExpiration { get; }

        /// <summary>
        /// This is a count rather than a time span, and as a plain int it may hold zero.
        /// </summary>
        int SinkErrorsBeforeFail { get; }

        /// <summary>
        /// Gets the maximum items to update per broker poll.
        /// </summary>
        int MaxItemsPerBrokerPoll { get; }

        /// <summary>
        /// Get the minimum number of seconds betweeon polling and fetching the latest list of monitored entities from the database
        /// </summary>
        int MinSecsBetweenBrokerPolls { get; }

        /// <summary>
        /// Gets the full poll retry period.
        /// </summary>
        int FullPollRetryPeriodMinutes { get; }

        /// <summary>
        /// Gets the resolution poll retry period.
        /// </summary>
        int ResolutionPollRetryPeriodMinutes { get; }

        /// <summary>
        /// Gets the synchronize poll retry period.
        /// </summary>
        int SyncPollRetryPeriodMinutes { get; }

        /// <summary>
        /// Gets the Database Worker Retry Count.
        /// </summary>
        int DatabaseWorkerRetryCount { get; }

        /// <summary>
        /// A safety net that prevents retrieving too many datapoints in a single aggregate data call. (e.g. Machine failures summarized by day over 10 years)  
        /// </summary>
        int MaximumDataPointsToReturn { get; }

        /// <summary>
        /// The Reap frequencies are in hours, while their startup delays below are in minutes, so a
        /// task's first delay and its repeat interval need different conversions.
        /// </summary>
        int ReapSessionFrequencyHours { get; }
        int ReapCatalogFrequencyHours { get; }
        int ReapHypervisorFrequencyHours { get; }
        int ReapDesktopGroupFrequencyHours { get; }
        int ReapMachineFrequencyHours { get; }
        int ReapApplicationFrequencyHours { get; }

        /// <summary>
        /// Each startup delay pairs by name with a Reap frequency above, so adding a reaped type
        /// means adding both members and implementing both.
        /// </summary>
        int ReapSessionStartupDelayMinutes { get; }
        int ReapCatalogStartupDelayMinutes { get; }
        int ReapHypervisorStartupDelayMinutes { get; }
        int ReapDesktopGroupStartupDelayMinutes { get; }
        int ReapMachineStartupDelayMinutes { get; }
        int ReapApplicationStartupDelayMinutes { get; }

        /// <summary>
        /// A single retry interval serves all the Reap settings, and it is in hours rather than the
        /// minutes used by the consolidation and groom retries.
        /// </summary>
        int ReapRetryHours { get; }

        /// <summary>
        /// Consolidation frequencies mix units: most are in minutes, load indexes are in hours and
        /// machine metrics are in days.
        /// </summary>
        int ConsolidateSessionActivityFrequencyMinutes { get; }
        int ConsolidateMachineSessionCountFrequencyMinutes { get; }
        int ConsolidateFailureLogsFrequencyMinutes { get; }
        int ConsolidateLoadIndexesFrequencyHours { get; }
        int ConsolidateApplicationActivityFrequencyMinutes { get; }
        int ConsolidateDesktopUsageActivityFrequencyMinutes { get; }
        int ConsolidateResourceUsageActivityFrequencyMinutes { get; }
        int ConsolidateProcessUsageActivityFrequencyMinutes { get; }
        int ConsolidateMachineMetricFrequencyDays { get; }

        /// <summary>
        /// These startup delays follow the consolidation frequencies above in the same order, and
        /// all are in minutes.
        /// </summary>
        int ConsolidateSessionStartupDelayMinutes { get; }
        int ConsolidateMachineSessionCountStartupDelayMinutes { get; }
        int ConsolidateFailureLogsStartupDelayMinutes { get; }
        int ConsolidateLoadIndexesStartupDelayMinutes { get; }
        int ConsolidateApplicationStartupDelayMinutes { get; }
        int ConsolidateDesktopUsageStartupDelayMinutes { get; }
        int ConsolidateResourceUsageStartupDelayMinutes { get; }
        int ConsolidateProcessUsageStartupDelayMinutes { get; }
        int ConsolidateMachineMetricStartupDelayMinutes { get; }

        /// <summary>
        /// These retries are in minutes, and the last two share their prefixes with the event hub
        /// startup delay and frequency pairs further down.
        /// </summary>
        int ConsolidationRetryMinutes { get; }
        int ApplicationDataToEventHubRetryMinutes { get; }
        int SyncMonitorDataToCasEventHubRetryMinutes { get; }

        int GroomRetryMinutes { get; }

        /// <summary>
        /// Two names here omit the word Startup but sit in the same delay group and pair with the
        /// frequencies below.
        /// </summary>
        int GroomSessionsStartupDelayMinutes { get; }
        int GroomFailuresStartupDelayMinutes { get; }
        int GroomLoadIndexesStartupDelayMinutes { get; }
        int GroomDeletedStartupDelayMinutes { get; }
        int GroomSummariesStartupDelayMinutes { get; }
        int GroomMachineHotfixLogDelayMinutes { get; }
        int GroomApplicationInstanceDelayMinutes { get; }

        /// <summary>
        /// Groom frequencies in this group are all in days.
        /// </summary>
        int GroomSessionsFrequencyDays { get; }
        int GroomFailuresFrequencyDays { get; }
        int GroomLoadIndexesFrequencyDays { get; }
        int GroomDeletedFrequencyDays { get; }
        int GroomSummariesFrequencyDays { get; }
        int GroomMachineHotfixLogFrequencyDays { get; }
        int GroomApplicationInstanceFrequencyDays { get; }

        /// <summary>
        /// The name suggests an hour, but as a plain int nothing here limits its range, so
        /// implementations decide which values are valid.
        /// </summary>
        int GroomStartHour { get; }

        int GroomTaskLogStartupDelayMinutes { get; }
        int GroomTaskLogFrequencyDays { get; }
        /// <summary>
        /// Retention is a separate value from the frequency above, so how often the task runs and
        /// how many days it keeps can be tuned independently.
        /// </summary>
        int GroomTaskLogRetentionDays { get; }

        /// <summary>
        /// The count and the span are separate settings, so the number of retries and the time they
        /// cover can change independently.
        /// </summary>
        int HotfixRetryCount { get; }
        int HotfixRetrySpanMinutes { get; }

        /// <summary>
        /// This is the only boolean in the interface, and every other member is an int.
        /// </summary>
        bool ForceHostNameResolution { get; }
        int NameResolutionPollPeriodMinutes { get; }
        int NameResolutionRetryPeriodMinutes { get; }

        int GroomNotificationLogFrequencyDays { get; }
        int GroomNotificationStartupDelayMinutes { get; }

        int GroomResourceUsageStartupDelayMinutes { get; }
        int GroomResourceUsageFrequencyDays { get; }
        int GroomResourceUsageSummaryStartupDelayMinutes { get; }
        int GroomResourceUsageSummaryFrequencyDays { get; }

        /// <summary>
        /// Process usage grooming has settings per level, with frequencies in hours for the
        /// general, minute and hour levels and in days for the day level.
        /// </summary>
        int GroomProcessUsageStartupDelayMinutes { get; }
        int GroomProcessUsageFrequencyHours { get; }
        int GroomProcessUsageMinuteStartupDelayMinutes { get; }
        int GroomProcessUsageHourStartupDelayMinutes { get; }
        int GroomProcessUsageDayStartupDelayMinutes { get; }
        int GroomProcessUsageMinuteFrequencyHours { get; }
        int GroomProcessUsageHourFrequencyHours { get; }
        int GroomProcessUsageDayFrequencyDays { get; }
        /// <summary>
        /// Retention is given only for raw and minute data.
        /// </summary>
        int GroomProcessUsageRawDataRetentionDays { get; }
        int GroomProcessUsageMinuteDataRetentionDays { get; }

        int GroomSessionMetricsStartupDelayMinutes { get; }
        int GroomSessionMetricsFrequencyHours { get; }

        int GroomMachineMetricStartupDelayMinutes { get; }
        int GroomMachineMetricFrequencyDays { get; }
        int GroomMachineMetricDaySummaryStartupDelayMinutes { get; }
        int GroomMachineMetricDaySummaryFrequencyDays { get; }

        int GroomApplicationFaultsFrequencyDays { get; }
        int GroomApplicationFaultsStartupDelayMinutes { get; }
        int GroomApplicationErrorsFrequencyDays { get; }
        int GroomApplicationErrorsStartupDelayMinutes { get; }

        int GroomSessionActivitySummaryStartupDelayMinutes { get; }
        int GroomFailureLogSummaryStartupDelayMinutes { get; }
        int GroomLoadIndexSummaryStartupDelayMinutes { get; }
        int GroomApplicationInstanceSummaryStartupDelayMinutes { get; }
        int GroomServerOSDesktopSummaryStartupDelayMinutes { get; }
        int GroomDesktopOSDesktopSummaryStartupDelayMinutes { get; }

        /// <summary>
        /// These pairs use an InMinutes suffix instead of Minutes, but both forms are minutes.
        /// </summary>
        int ApplicationDataToEventHubStartupDelayMinutes { get; }
        int ApplicationDataToEventHubFrequencyInMinutes { get; }

        int SyncMonitorDataToCasEventHubStartupDelayMinutes { get; }
        int SyncMonitorDataToCasEventHubFrequencyInMinutes { get; }

        int SyncDataToCasStartupDelayMinutes { get; }
        int SyncDataToCasFrequencyInMinutes { get; }
        int SyncDataToCasRetryMinutes { get; }

        int GroomApplicationProbeLogsFrequencyDays { get; }
        int GroomApplicationProbeLogsStartupDelayMinutes { get; }

        /// <summary>
        /// Probe endpoint reaping uses three units at once: a delay in minutes, a frequency in
        /// hours and a retention in days.
        /// </summary>
        int ReapProbeEndpointStartupDelayMinutes { get; }
        int ReapProbeEndpointFrequencyHours { get; }
        int ReapProbeEndpointRetentionDays { get; }

        /// <summary>
        /// Machine consolidation runs in hours, while machine metric consolidation above runs in
        /// days.
        /// </summary>
        int ConsolidateMachinesFrequencyHours { get; }
        int GroomMachineSummaryStartupDelayMinutes { get; }

        /// <summary>
        /// This worker combines a default span in hours, a delay in minutes and a retry in hours.
        /// </summary>
        int ProbeDesktopWorkerDefaultTimeSpanHours { get; }
        int ProbeDesktopWorkerStartupDelayMinutes { get; }
        int ProbeDesktopWorkerRetryHours { get; }

        /// <summary>
        /// The last pair follows the groom pattern of a frequency in days and a startup delay in
        /// minutes.
        /// </summary>
        int GroomSessionAutoReconnectsFrequencyDays { get; }
        int GroomSessionAutoReconnectsStartupDelayMinutes { get; }
    }
}
