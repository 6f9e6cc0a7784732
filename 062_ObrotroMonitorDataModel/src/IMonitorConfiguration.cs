/*
 * Declares the monitor's settings contract: how many days each kind of groomed data is kept, when
 * polls start and how often they repeat, a query timeout, and on/off switches for collection,
 * hotfix data, SQL output and process-utilization granularity. Callers that hold only this
 * interface read and write settings through it.
 */
namespace Obrotro.Monitor.DataModel
{
    public interface IMonitorConfiguration
    {
        int GroomSessionsRetentionDays { get; set; }
        int GroomFailuresRetentionDays { get; set; }
        int GroomLoadIndexesRetentionDays { get; set; }
        int GroomDeletedRetentionDays { get; set; }
        int GroomSummariesRetentionDays { get; set; }
        int GroomMachineHotfixLogRetentionDays { get; set; }
        int GroomApplicationInstanceRetentionDays { get; set; }

        /// <summary>
        /// These two have only getters here, so code holding just the interface can read the minute
        /// and hourly retention but not change it.
        /// </summary>
        int GroomMinuteRetentionDays { get; }
        int GroomHourlyRetentionDays { get; }
        int GroomNotificationLogRetentionDays { get; set; }

        bool DataCollectionEnabled { get; set; }

        /// <summary>
        /// Both start values are hours of the day on a 24 hour GMT clock, so valid values are 0 to
        /// 23.
        /// </summary>
        int FullPollStartHour { get; set; }
        int SyncDataToCasStartHour { get; set; }

        int ResolutionPollTimeHours { get; set; }
        int SyncPollTimeHours { get; set; }

        bool DetailedSqlOutputEnabled { get; set; }

        int MonitorQueryTimeoutSeconds { get; set; }

        bool CollectHotfixDataEnabled { get; set; }

        int GroomResourceUsageRawDataRetentionDays { get; set; }
        int GroomResourceUsageMinuteDataRetentionDays { get; set; }
        int GroomResourceUsageHourDataRetentionDays { get; set; }
        int GroomResourceUsageDayDataRetentionDays { get; set; }
        int GroomProcessUsageHourDataRetentionDays { get; set; }
        int GroomProcessUsageDayDataRetentionDays { get; set; }
        int GroomSessionMetricsDataRetentionDays { get; set; }
        /// <summary>
        /// Each granularity has its own flag, so any mix of minute, hour and day collection can be
        /// switched on together.
        /// </summary>
        bool EnableMinLevelGranularityProcessUtilization { get; set; }
        bool EnableHourLevelGranularityProcessUtilization { get; set; }
        bool EnableDayLevelGranularityProcessUtilization { get; set; }
        int GroomMachineMetricDataRetentionDays { get; set; }
        int GroomMachineMetricDaySummaryDataRetentionDays { get; set; }
        int GroomApplicationFaultsRetentionDays { get; set; }
        int GroomApplicationErrorsRetentionDays { get; set; }
        int GroomApplicationProbeLogsRetentionDays { get; set; }
        int GroomSessionAutoReconnectsRetentionDays { get; set; }
    }
}
