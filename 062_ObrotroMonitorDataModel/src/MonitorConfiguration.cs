using System.Reflection;

namespace Obrotro.Monitor.DataModel
{
    /// <summary>
    /// A class which is used to hold various properties used by all collectors.
    /// </summary>
    /// <remarks>This class includes a number of default settings, however deployments would typically populate/overload this with live data.</remarks>
    public class MonitorConfiguration : IMonitorConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MonitorConfiguration"/> class.
        /// </summary>
        public MonitorConfiguration()
        {
            // Retention counts are whole days. The base defaults keep most tables for 90 days and
            // the high-volume detail tables for much less; a derived constructor or live data may
            // overwrite any of them afterwards.
            GroomSessionsRetentionDays = 90;
            GroomLoadIndexesRetentionDays = 90;
            GroomDeletedRetentionDays = 90;
            GroomSummariesRetentionDays = 90;
            GroomFailuresRetentionDays = 90;
            GroomMachineHotfixLogRetentionDays = 90;
            GroomApplicationInstanceRetentionDays = 90;
            // Minute summaries are kept for 3 days and hourly ones for 32, so the finer the
            // granularity, the shorter the data is kept.
            GroomMinuteRetentionDays = 3;
            GroomHourlyRetentionDays = 32;
            GroomNotificationLogRetentionDays = 90;
	        // Resource usage retention steps up with granularity: raw 3, minute 7, hour 30, day 90
	        // days. Keeping that order means coarser rows always outlive the finer rows they
	        // summarise.
	        GroomResourceUsageRawDataRetentionDays = 3;
	        GroomResourceUsageMinuteDataRetentionDays = 7;
	        GroomResourceUsageHourDataRetentionDays = 30;
	        GroomResourceUsageDayDataRetentionDays = 90;
	        // Process usage raw and minute retention live in the derived system configuration (1
	        // and 3 days); only the hour (7) and day (30) values are set here.
	        GroomProcessUsageHourDataRetentionDays = 7;
	        GroomProcessUsageDayDataRetentionDays = 30;
	        // Session metrics are kept for a single day, the shortest retention in this block,
	        // alongside application faults and errors.
	        GroomSessionMetricsDataRetentionDays =  1;
	        GroomMachineMetricDataRetentionDays = 3;
	        GroomMachineMetricDaySummaryDataRetentionDays = 90;
	        GroomApplicationFaultsRetentionDays = 1;
	        GroomApplicationErrorsRetentionDays = 1;
            GroomApplicationProbeLogsRetentionDays = 7;
            GroomSessionAutoReconnectsRetentionDays = 31;

            DataCollectionEnabled = true;

            // Start hours are hours of the day on a 24-hour cycle, so valid values are 0 to 23.
            // With these defaults the full poll starts at 0 and the sync to CAS at 1, an hour
            // apart.
            FullPollStartHour = 0;
            SyncDataToCasStartHour = 1;
            // Resolution and sync poll intervals are in hours, not minutes.
            ResolutionPollTimeHours = 2;
            SyncPollTimeHours = 1;

	        CollectHotfixDataEnabled = true;

            // 300 seconds is a 5-minute query timeout.
            MonitorQueryTimeoutSeconds = 300;

	        // Of the three process utilization granularities, only hour level is on by default,
	        // which matches the hour and day retention values set above.
	        EnableMinLevelGranularityProcessUtilization = false;
	        EnableHourLevelGranularityProcessUtilization = true;
	        EnableDayLevelGranularityProcessUtilization = false;
        }

	    /// <summary>
	    /// Gets or sets the GroomSessionsRetentionDays.
	    /// </summary>
	    /// <value>
	    /// The number of days to retain sessions in monitor. This is also used to groom sessionmetrics, vmmetric and processmetricsdata tables
	    /// </value>
		public int GroomSessionsRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomFailuresRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain failures in monitor
        /// </value>
        public int GroomFailuresRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomLoadIndexesRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain load indexes in monitor
        /// </value>
        public int GroomLoadIndexesRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomDeletedRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain deleted entities in monitor
        /// </value>
        public int GroomDeletedRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomSummariesRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain summaries in monitor
        /// </value>
        public int GroomSummariesRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomMachineHotfixLogRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain hotfix in monitor
        /// </value>
        public int GroomMachineHotfixLogRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomApplicationInstanceRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain more granular application instance data in monitor
        /// </value>
        public int GroomApplicationInstanceRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomMinuteRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain more granular minute summaries in monitor
        /// </value>
        public int GroomMinuteRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomHourlyRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain more granular hourly summaries in monitor
        /// </value>
        public int GroomHourlyRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the GroomNotificationLogRetentionDays.
        /// </summary>
        /// <value>
        /// The number of days to retain notification logs in monitor
        /// </value>
        public int GroomNotificationLogRetentionDays { get; set; }

        public int GroomResourceUsageRawDataRetentionDays { get; set; }
        public int GroomResourceUsageMinuteDataRetentionDays { get; set; }
        public int GroomResourceUsageHourDataRetentionDays { get; set; }
        public int GroomResourceUsageDayDataRetentionDays { get; set; }
        public int GroomProcessUsageHourDataRetentionDays { get; set; }
        public int GroomProcessUsageDayDataRetentionDays { get; set; }
        public int GroomSessionMetricsDataRetentionDays { get; set; }
        public int GroomMachineMetricDataRetentionDays { get; set; }
        public int GroomMachineMetricDaySummaryDataRetentionDays { get; set; }
        public int GroomApplicationFaultsRetentionDays { get; set; }
        public int GroomApplicationErrorsRetentionDays { get; set; }
        public int GroomApplicationProbeLogsRetentionDays { get; set; }
        public int GroomSessionAutoReconnectsRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the DataCollectionEnabled.
        /// </summary>
        /// <value>
        /// Determines if all data collection is enabled in monitor
        /// </value>
        public bool DataCollectionEnabled { get; set; }

        /// <summary>
        /// Gets or sets the time or the day that the FullPoll should start
        /// </summary>
        /// <value>
        /// A valid hour GMT (24 hour cycle)
        /// </value>
        public int FullPollStartHour { get; set; }

        /// <summary>
        /// Gets or sets the time or the day that the SyncPoll should start
        /// </summary>
        /// <value>
        /// A valid hour GMT (24 hour cycle)
        /// </value>
        public int SyncDataToCasStartHour { get; set; }

        /// <summary>
        /// Gets or sets the polling time for resolving hostnames (machines, controllers)
        /// </summary>
        /// <value>
        /// A time in hours
        /// </value>
        public int ResolutionPollTimeHours { get; set; }

        /// <summary>
        /// Gets or sets the polling time for syncing sites
        /// </summary>
        /// <value>
        /// A time in hours
        /// </value>
        public int SyncPollTimeHours { get; set; }

        /// <summary>
        /// Gets or sets whether detailed SQL output is enabled
        /// </summary>
        /// <value>
        /// True if detailed SQL output is enabled, False if not
        /// </value>
        public bool DetailedSqlOutputEnabled { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds to wait for query completion.
        /// </summary>
        /// <value>
        /// The timeout value in seconds
        /// </value>
        public int MonitorQueryTimeoutSeconds { get; set; }

        /// <summary>
        /// Gets or sets whether collecting Hotfix log data is enabled
        /// </summary>
        /// <value>
        /// True if collecting Hotfix log data is enabled
        /// </value>
        public bool CollectHotfixDataEnabled { get; set; }

	    /// <summary>
	    /// Gets or sets whether collecting process utilization data at minute granularity is enabled
	    /// </summary>
	    /// <value>
	    /// True if collecting process utilization data at minute granularity is enabled
	    /// </value>
	    public bool EnableMinLevelGranularityProcessUtilization { get; set; }

	    /// <summary>
	    /// Gets or sets whether collecting process utilization data at hour granularity is enabled
	    /// </summary>
	    /// <value>
	    /// True if collecting process utilization data at hour granularity is enabled
	    /// </value>
	    public bool EnableHourLevelGranularityProcessUtilization { get; set; }

	    /// <summary>
	    /// Gets or sets whether collecting process utilization data at day granularity is enabled
	    /// </summary>
	    /// <value>
	    /// True if collecting process utilization data at day granularity is enabled
	    /// </value>
	    public bool EnableDayLevelGranularityProcessUtilization { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // The result lists every public property, including those declared on a derived type,
            // because GetType() returns the runtime type. Each entry is "Name : value; ".
            var theString = string.Empty;
            var reflectedConfig = GetType().GetProperties();
            foreach (var propertyInfo in reflectedConfig)
            {
                // The string is rebuilt on every pass, so cost grows with the property count; the
                // derived configuration has well over a hundred properties.
                theString += propertyInfo.Name + " : " + propertyInfo.GetValue(this, null).ToString() + "; ";
            }
            return theString;
        }
    }
}
