using System;
using System.Linq;

namespace Obrotro.Monitor.DataModel
{
    /// <summary>
    /// A concrete implementation of the MonitorConfiguration class
    /// </summary>
    /// <remarks>This class is suitable for single threaded collector options</remarks>
    public class MonitorSystemConfiguration : MonitorConfiguration, IMonitorSystemConfiguration
    {
        /// <summary>
        /// The shared instance is built once, when the type is initialised, and GetInstance always
        /// returns that same object.
        /// </summary>
        private static readonly MonitorSystemConfiguration _instance = new MonitorSystemConfiguration();
        /// <summary>
        /// All listener registration and broadcasting lock on this object, so adding a callback
        /// cannot interleave with an invocation.
        /// </summary>
        private object _rootObject = new object();

        /// <summary>
        /// This is a multicast delegate. Each registered callback is appended to it, and it stays
        /// null until the first registration.
        /// </summary>
        private Action<IMonitorSystemConfiguration> ConfigUpdateDelegates
        {
            get;
            set;
        }

        /// <summary>
        /// The base constructor runs first, so retention and poll defaults are already set when
        /// these assignments run. DataCollectionEnabled and CollectHotfixDataEnabled are assigned
        /// again here with the same values.
        /// </summary>
        public MonitorSystemConfiguration()
        {
            PermissionsCacheExpiration = 1;
            DataCollectionEnabled = true;
	        CollectHotfixDataEnabled = true;

            // After 5 database sink errors the service moves from the degraded state to the failed
            // state.
            SinkErrorsBeforeFail = 5;
		
            // Each internal poller fetches at most 250 items of each type per run, and pollers run
            // at least 10 seconds apart.
            MaxItemsPerBrokerPoll = 250;


            MinSecsBetweenBrokerPolls = 10;


            DatabaseWorkerRetryCount = 3;


            MaximumDataPointsToReturn = 1000;



            FullPollRetryPeriodMinutes = 5;
            ResolutionPollRetryPeriodMinutes = 5;
            SyncPollRetryPeriodMinutes = 5;

            // Reap frequencies are in hours; 24 means once a day.
            ReapSessionFrequencyHours = 24;
            ReapCatalogFrequencyHours = 24;
            ReapHypervisorFrequencyHours = 24;
            ReapDesktopGroupFrequencyHours = 24;
            ReapMachineFrequencyHours = 24;
            ReapApplicationFrequencyHours = 24;

            // Reap startup delays run 30 to 35 minutes, one minute apart, so the six reapers start
            // one after another and never together.
            ReapSessionStartupDelayMinutes = 30;
            ReapCatalogStartupDelayMinutes = 31;
            ReapHypervisorStartupDelayMinutes = 32;
            ReapDesktopGroupStartupDelayMinutes = 33;
            ReapMachineStartupDelayMinutes = 34;
            ReapApplicationStartupDelayMinutes = 35;

            // After a failed reap the retry comes 1 hour later, in hours, unlike the minute-based
            // consolidation and groom retries.
            ReapRetryHours = 1;

            // These consolidation jobs repeat every minute. Load index consolidation repeats
            // hourly instead, and its unit is hours.
            ConsolidateSessionActivityFrequencyMinutes = 1;
            ConsolidateMachineSessionCountFrequencyMinutes = 1;
            ConsolidateFailureLogsFrequencyMinutes = 1;
            ConsolidateLoadIndexesFrequencyHours = 1;
            // Consolidation startup delays of 1, 1, 2 and 5 minutes start the consolidators well
            // before any groomer; grooming starts at 25 minutes at the earliest.
            ConsolidateSessionStartupDelayMinutes = 1;
            ConsolidateMachineSessionCountStartupDelayMinutes = 1;
            ConsolidateFailureLogsStartupDelayMinutes = 2;
            ConsolidateLoadIndexesStartupDelayMinutes = 5;
            ConsolidationRetryMinutes = 5;

            ConsolidateApplicationActivityFrequencyMinutes = 1;
            ConsolidateApplicationStartupDelayMinutes = 2;

            ConsolidateDesktopUsageActivityFrequencyMinutes = 1;
            ConsolidateDesktopUsageStartupDelayMinutes = 2;

	        // Resource usage consolidates every 10 minutes and process usage every 20. Both start
	        // 2 minutes after startup.
	        ConsolidateResourceUsageActivityFrequencyMinutes = 10;
	        ConsolidateResourceUsageStartupDelayMinutes = 2;

	        ConsolidateProcessUsageActivityFrequencyMinutes = 20;
	        ConsolidateProcessUsageStartupDelayMinutes = 2;

	        // Machine metric consolidation runs once a day, in days, with a 3-minute startup
	        // delay.
	        ConsolidateMachineMetricFrequencyDays = 1;
	        ConsolidateMachineMetricStartupDelayMinutes = 3;

            GroomSessionsFrequencyDays = 1;
            GroomLoadIndexesFrequencyDays = 1;
            GroomDeletedFrequencyDays = 1;
            GroomSummariesFrequencyDays = 1;
            GroomFailuresFrequencyDays = 1;
            // Hotfix log and application instance grooming run weekly (7 days); the other groomers
            // here run daily.
            GroomMachineHotfixLogFrequencyDays = 7;
            GroomApplicationInstanceFrequencyDays = 7;
            GroomApplicationFaultsFrequencyDays = 1;
            // Application faults (35) and errors (25) grooming start earlier than the main groom
            // sequence that begins at 40.
            GroomApplicationFaultsStartupDelayMinutes = 35;
            GroomApplicationErrorsFrequencyDays = 1;
            GroomApplicationErrorsStartupDelayMinutes = 25;
            // A failed groom is retried after 30 minutes.
            GroomRetryMinutes = 30;

            // Groom startup delays 40 to 47 are staggered one minute apart; 45 is used by task log
            // grooming and 48 by notification log grooming. Reusing a slot would start two
            // groomers together.
            GroomSessionsStartupDelayMinutes = 40;
            GroomFailuresStartupDelayMinutes = 41;
            GroomLoadIndexesStartupDelayMinutes = 42;
            GroomDeletedStartupDelayMinutes = 43;
            GroomSummariesStartupDelayMinutes = 44;
            GroomMachineHotfixLogDelayMinutes = 46;
            GroomApplicationInstanceDelayMinutes = 47;

            // Grooming starts at hour 0 on a 24-hour cycle, the same hour as the full poll.
            GroomStartHour = 0;

            // Despite the documentation describing these as times of day, the values are minutes.
            // They run 120 to 145 in 5-minute steps, so summary grooming starts 2 hours after
            // startup, once per summary type.
            GroomSessionActivitySummaryStartupDelayMinutes = 120;
            GroomFailureLogSummaryStartupDelayMinutes = 125;
            GroomLoadIndexSummaryStartupDelayMinutes = 130;
            GroomApplicationInstanceSummaryStartupDelayMinutes = 135;
            GroomServerOSDesktopSummaryStartupDelayMinutes = 140;
            GroomDesktopOSDesktopSummaryStartupDelayMinutes = 145;

            GroomTaskLogFrequencyDays = 1;
            GroomTaskLogStartupDelayMinutes = 45;
            // Task log rows are kept for 30 days; grooming runs daily, starting 45 minutes after
            // startup.
            GroomTaskLogRetentionDays = 30;

            GroomNotificationLogFrequencyDays = 1;
            GroomNotificationStartupDelayMinutes = 48;

	        // Resource usage grooming starts at 49 minutes, continuing the one-minute sequence
	        // after the notification log slot at 48.
	        GroomResourceUsageStartupDelayMinutes = 49;
	        GroomResourceUsageFrequencyDays = 1;
	        GroomResourceUsageSummaryStartupDelayMinutes = 10;
	        GroomResourceUsageSummaryFrequencyDays = 1;
	        // Process usage grooming starts later the coarser the data: raw at 20, minute at 40,
	        // hour at 60, day at 90 minutes.
	        GroomProcessUsageStartupDelayMinutes = 20;
			GroomProcessUsageMinuteStartupDelayMinutes = 40;
			GroomProcessUsageHourStartupDelayMinutes = 60;
			GroomProcessUsageDayStartupDelayMinutes = 90;

	        // These frequencies are in hours: session metrics and raw process usage every 2 hours,
	        // minute data every 4, hour data every 12. Only day data is in days (1).
	        GroomSessionMetricsStartupDelayMinutes = 30;
	        GroomSessionMetricsFrequencyHours = 2;
	        GroomProcessUsageFrequencyHours = 2;
			GroomProcessUsageMinuteFrequencyHours = 4;
			GroomProcessUsageHourFrequencyHours = 12;
			GroomProcessUsageDayFrequencyDays = 1;

	        // Raw process usage is kept 1 day and minute data 3. Together with the base class's
	        // hour (7) and day (30) values, retention grows with granularity.
	        GroomProcessUsageRawDataRetentionDays = 1;
	        GroomProcessUsageMinuteDataRetentionDays = 3;

	        // Machine metric grooming starts at 50 and its day summary at 51, both daily.
	        GroomMachineMetricStartupDelayMinutes = 50;
	        GroomMachineMetricDaySummaryStartupDelayMinutes = 51;
	        GroomMachineMetricFrequencyDays = 1;
	        GroomMachineMetricDaySummaryFrequencyDays = 1;

            // Hotfix collection tries up to 5 times, with a 5-minute span between tries.
            HotfixRetryCount = 5;
            HotfixRetrySpanMinutes = 5;

            // Host name resolution is off by default. When it runs, it polls every 5 minutes and
            // retries after 1 minute.
            ForceHostNameResolution = false;
            NameResolutionPollPeriodMinutes = 5;
            NameResolutionRetryPeriodMinutes = 1;

	        // 1440 minutes is 24 hours, so application data goes to the event hub once a day,
	        // first 10 minutes after startup.
	        ApplicationDataToEventHubFrequencyInMinutes = 1440;
	        ApplicationDataToEventHubRetryMinutes = 5;
	        ApplicationDataToEventHubStartupDelayMinutes = 10;
	        // Monitor data syncs to the CAS event hub hourly (60 minutes), first after 1 minute.
	        // The full CAS data sync runs daily (1440 minutes), first after 60 minutes.
	        SyncMonitorDataToCasEventHubFrequencyInMinutes = 60;
	        SyncMonitorDataToCasEventHubRetryMinutes = 5;
	        SyncMonitorDataToCasEventHubStartupDelayMinutes = 1;
	        SyncDataToCasFrequencyInMinutes = 1440;
	        SyncDataToCasRetryMinutes = 5;
	        SyncDataToCasStartupDelayMinutes = 60;

            GroomApplicationProbeLogsFrequencyDays = 1;
            GroomApplicationProbeLogsStartupDelayMinutes = 55;
            // Probe endpoints are reaped daily (24 hours) starting at 57 minutes; endpoint rows
            // older than 10 days are removed.
            ReapProbeEndpointStartupDelayMinutes = 57;
            ReapProbeEndpointFrequencyHours = 24;
            ReapProbeEndpointRetentionDays = 10;
            ConsolidateMachinesFrequencyHours = 1;
            // Machine summary grooming continues the 5-minute summary steps after 145, at 155, in
            // minutes.
            GroomMachineSummaryStartupDelayMinutes = 155;


            // The desktop browser probe runs hourly, first 2 minutes after startup, and retries 1
            // hour after an exception.
            ProbeDesktopWorkerDefaultTimeSpanHours = 1;
            ProbeDesktopWorkerStartupDelayMinutes = 2;
            ProbeDesktopWorkerRetryHours = 1;

            GroomSessionAutoReconnectsFrequencyDays = 1;
            // Session auto reconnect grooming runs daily, starting 160 minutes after startup, last
            // in the startup sequence.
            GroomSessionAutoReconnectsStartupDelayMinutes = 160;
        }

        /// <summary>
        /// Gets or sets the number of hours to keep cache data
        /// </summary>
        public int PermissionsCacheExpiration { get; set; }

        /// <summary>
        /// Number of DB Sink errors before a service switches from degraded to failed state
        /// </summary>
        public int SinkErrorsBeforeFail { get; set; }

        /// <summary>
        /// Maximum number of items of each type to retrieve per internal poller during a data poll run.
        /// </summary>
        public int MaxItemsPerBrokerPoll { get; set; }

        /// <summary>
        /// Minimum wait time, in seconds, between subsequent pollers.
        /// </summary>
        public int MinSecsBetweenBrokerPolls { get; set; }

        /// <summary>
        /// Maximum number of datapoints to return from any web service request.
        /// </summary>
        public int MaximumDataPointsToReturn { get; set; }

        /// <summary>
        /// Time to wait before retrying Full poll after a failure
        /// </summary>
        public int FullPollRetryPeriodMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying DNS resolution poll after a failure
        /// </summary>
        public int ResolutionPollRetryPeriodMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying Sync Poll after a failure
        /// </summary>
        public int SyncPollRetryPeriodMinutes { get; set; }

        /// <summary>
        /// Maximum number of times to try to execute each Model to Database command via the Database worker before giving up.
        /// </summary>
        public int DatabaseWorkerRetryCount { get; set; }

        /// <summary>
        /// Time to wait before reattempting to reap session worker upon error.
        /// </summary>
        public int ReapSessionFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before reattempting to reap catalog worker upon error.
        /// </summary>
        public int ReapCatalogFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before reattempting to reap hypervisor worker upon error.
        /// </summary>
        public int ReapHypervisorFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before reattempting to reap desktop group worker upon error.
        /// </summary>
        public int ReapDesktopGroupFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before reattempting to reap machine worker upon error.
        /// </summary>
        public int ReapMachineFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before reattempting to reap application worker upon error.
        /// </summary>
        public int ReapApplicationFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before starting session worker up on initial start up.
        /// </summary>
        public int ReapSessionStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting catalog reaping worker up on initial start up.
        /// </summary>
        public int ReapCatalogStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting hypervisor reaping worker up on initial start up.
        /// </summary>
        public int ReapHypervisorStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting desktop group reaping worker up on initial start up.
        /// </summary>
        public int ReapDesktopGroupStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting machine reaping worker up on initial start up.
        /// </summary>
        public int ReapMachineStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting application reaping worker up on initial start up.
        /// </summary>
        public int ReapApplicationStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying Reap Poll after a failure
        /// </summary>
        public int ReapRetryHours { get; set; }

        /// <summary>
        /// Time to wait before re-running session activity consolidation job.
        /// </summary>
        public int ConsolidateSessionActivityFrequencyMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running machine session count consolidation job.
        /// </summary>
        public int ConsolidateMachineSessionCountFrequencyMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running failure logs consolidation job.
        /// </summary>
        public int ConsolidateFailureLogsFrequencyMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running load indexes consolidation job.
        /// </summary>
        public int ConsolidateLoadIndexesFrequencyHours { get; set; }

        /// <summary>
        /// Time to wait before starting session consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateSessionStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting machine session count consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateMachineSessionCountStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting failure logs consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateFailureLogsStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting load indexes consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateLoadIndexesStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying consolidator after a failure
        /// </summary>
        public int ConsolidationRetryMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running application activity consolidation job.
        /// </summary>
        public int ConsolidateApplicationActivityFrequencyMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting application consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateApplicationStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running desktop usage activity consolidation job.
        /// </summary>
        public int ConsolidateDesktopUsageActivityFrequencyMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting desktop usage consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateDesktopUsageStartupDelayMinutes { get; set; }

	    /// <summary>
	    /// Time to wait before re-running resource usage activity consolidation job.
	    /// </summary>
	    public int ConsolidateResourceUsageActivityFrequencyMinutes { get; set; }

	    /// <summary>
	    /// Time to wait before starting resource usage consolidation worker on initial start up.
	    /// </summary>
	    public int ConsolidateResourceUsageStartupDelayMinutes { get; set; }

	    /// <summary>
	    /// Time to wait before re-running process usage activity consolidation job.
	    /// </summary>
	    public int ConsolidateProcessUsageActivityFrequencyMinutes { get; set; }

	    /// <summary>
	    /// Time to wait before starting process usage consolidation worker on initial start up.
	    /// </summary>
	    public int ConsolidateProcessUsageStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running machine metric consolidation job.
        /// </summary>
        public int ConsolidateMachineMetricFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before starting machine metric consolidation worker on initial start up.
        /// </summary>
        public int ConsolidateMachineMetricStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running session grooming job.
        /// </summary>
        public int GroomSessionsFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running failures grooming job.
        /// </summary>
        public int GroomFailuresFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running load indexes grooming job.
        /// </summary>
        public int GroomLoadIndexesFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running deleted entities grooming job.
        /// </summary>
        public int GroomDeletedFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running summaries grooming job.
        /// </summary>
        public int GroomSummariesFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running hotfix log grooming job.
        /// </summary>
        public int GroomMachineHotfixLogFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running Application Instance grooming job.
        /// </summary>
        public int GroomApplicationInstanceFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running application faults grooming job.
        /// </summary>
        public int GroomApplicationFaultsFrequencyDays { get; set; }

        /// <summary>
        /// Time to wait before re-running application errors grooming job.
        /// </summary>
        public int GroomApplicationErrorsFrequencyDays { get; set; }
        
        /// <summary>
        /// Time to wait before retrying the grooming worker after a failure
        /// </summary>
        public int GroomRetryMinutes { get; set; }
        
        /// <summary>
        /// Time to wait before starting session grooming worker on initial start up.
        /// </summary>
        public int GroomSessionsStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting failures grooming worker on initial start up.
        /// </summary>
        public int GroomFailuresStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting Load Indexes grooming worker on initial start up.
        /// </summary>
        public int GroomLoadIndexesStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting deleted entities grooming worker up on initial start up.
        /// </summary>
        public int GroomDeletedStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting summaries grooming worker up on initial start up.
        /// </summary>
        public int GroomSummariesStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting hotfix log grooming worker up on initial start up.
        /// </summary>
        public int GroomMachineHotfixLogDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting Application Instance grooming worker up on initial start up.
        /// </summary>
        public int GroomApplicationInstanceDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting Application Errors grooming worker up on initial start up.
        /// </summary>
        public int GroomApplicationErrorsStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting Application Faults grooming worker up on initial start up.
        /// </summary>
        public int GroomApplicationFaultsStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the system grooming.
        /// </summary>
        /// <value>
        /// The time of day that the system grooming process is started.
        /// </value>
        public int GroomStartHour { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the desktop usage session summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the desktop usage session summary consolidation process is started.
        /// </value>
        public int GroomSessionActivitySummaryStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the failure count summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the failure count summary consolidation process is started.
        /// </value>
        public int GroomFailureLogSummaryStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the load index summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the load index summary consolidation process is started.
        /// </value>
        public int GroomLoadIndexSummaryStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the Application Instance summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the Application Instance summary consolidation process is started.
        /// </value>
        public int GroomApplicationInstanceSummaryStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the SvrOSDtp summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the Server OS / Desktop SvrOSDtp summary consolidation process is started.
        /// </value>
        public int GroomServerOSDesktopSummaryStartupDelayMinutes { get; set; }
        
        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the DtpOSDtp summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the Desktop OS / Desktop DtpOSDtp summary consolidation process is started.
        /// </value>
        public int GroomDesktopOSDesktopSummaryStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time before grooming task log rows
        /// </summary>
        /// <value>
        /// The time before grooming log rows
        /// </value>
        public int GroomTaskLogRetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the time to wait before grooming task logs on initial start up.
        /// </summary>
        /// <value>
        /// The delay in minutes before the task log grooming process is started.
        /// </value>
        public int GroomTaskLogStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the number of days to wait before re-running task log grooming job.
        /// </summary>
        /// <value>
        /// The number of days after which the task log grooming process is re-run.
        /// </value>
        public int GroomTaskLogFrequencyDays { get; set; }

        public int HotfixRetryCount { get; set; }

        public int HotfixRetrySpanMinutes { get; set; }

        public int GroomNotificationLogFrequencyDays { get; set; }

        public int GroomNotificationStartupDelayMinutes { get; set; }

	    public int GroomResourceUsageStartupDelayMinutes { get; set; }
	    public int GroomResourceUsageFrequencyDays { get; set; }
	    public int GroomResourceUsageSummaryStartupDelayMinutes { get; set; }
	    public int GroomResourceUsageSummaryFrequencyDays { get; set; }
	    public int GroomProcessUsageStartupDelayMinutes { get; set; }
		public int GroomProcessUsageMinuteStartupDelayMinutes { get; set; }
		public int GroomProcessUsageHourStartupDelayMinutes { get; set; }
		public int GroomProcessUsageDayStartupDelayMinutes { get; set; }
	    public int GroomSessionMetricsStartupDelayMinutes { get; set; }
	    public int GroomSessionMetricsFrequencyHours { get; set; }
	    public int GroomProcessUsageFrequencyHours { get; set; }
		public int GroomProcessUsageMinuteFrequencyHours { get; set; }
		public int GroomProcessUsageHourFrequencyHours { get; set; }
	    public int GroomProcessUsageDayFrequencyDays { get; set; }
	    public int GroomProcessUsageRawDataRetentionDays { get; set; }
	    public int GroomProcessUsageMinuteDataRetentionDays { get; set; }
        public int GroomMachineMetricStartupDelayMinutes { get; set; }
        public int GroomMachineMetricDaySummaryStartupDelayMinutes { get; set; }
        public int GroomMachineMetricFrequencyDays { get; set; }
        public int GroomMachineMetricDaySummaryFrequencyDays { get; set; }



        public bool ForceHostNameResolution { get; set; }
        public int NameResolutionPollPeriodMinutes { get; set; }
        public int NameResolutionRetryPeriodMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying to send Application data to EventHub after a failure
        /// </summary>
        public int ApplicationDataToEventHubRetryMinutes { get; set; }

        /// <summary>
        /// Time to wait before sending Application data to EventHub on initial start up.
        /// </summary>
        public int ApplicationDataToEventHubStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time (frequency interval) to start the Application Data EventHub consolidation.
        /// </summary>
        /// <value>
        /// The time (frequency interval) that the Application Data EventHub consolidation process is started.
        /// </value>
        public int ApplicationDataToEventHubFrequencyInMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying to send Site Monitor data to EventHub after a failure
        /// </summary>
        public int SyncMonitorDataToCasEventHubRetryMinutes { get; set; }

        /// <summary>
        /// Time to wait before sending Site Monitor data to EventHub on initial start up.
        /// </summary>
        public int SyncMonitorDataToCasEventHubStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time (frequency interval) to start the Site Monitor data EventHub consolidation.
        /// </summary>
        /// <value>
        /// The time (frequency interval) that the Site Monitor data EventHub consolidation process is started.
        /// </value>
        public int SyncMonitorDataToCasEventHubFrequencyInMinutes { get; set; }

        /// <summary>
        /// Time to wait before retrying to send Tenant data to EventHub after a failure
        /// </summary>
        public int SyncDataToCasRetryMinutes { get; set; }

        /// <summary>
        /// Time to wait before sending Tenant data to EventHub on initial start up.
        /// </summary>
        public int SyncDataToCasStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time (frequency interval) to start the Tenant data EventHub consolidation.
        /// </summary>
        /// <value>
        /// The time (frequency interval) that the Tenant data EventHub consolidation process is started.
        /// </value>
        public int SyncDataToCasFrequencyInMinutes { get; set; }

        /// <summary>
        /// Gets or sets the number of days to wait before re-running the application probe logs grooming.
        /// </summary>
        /// <value>
        /// The interval in days at which the application probe logs grooming process is run.
        /// </value>
        public int GroomApplicationProbeLogsFrequencyDays { get; set; }

        /// <summary>
        /// Gets or sets the time to wait before starting the application probe logs grooming on initial start up.
        /// </summary>
        /// <value>
        /// The delay in minutes before the application probe logs grooming process is started.
        /// </value>
        public int GroomApplicationProbeLogsStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before starting probe endpoints reaping worker up on initial start up.
        /// </summary>
        public int ReapProbeEndpointStartupDelayMinutes { get; set; }

        /// <summary>
        /// Time to wait before re-running probe endpoint reaping job.
        /// </summary>
        public int ReapProbeEndpointFrequencyHours { get; set; }

        /// <summary>
        /// Gets or sets the time before reaping probe endpoint rows
        /// </summary>
        /// <value>
        /// The time before reaping probe endpoint rows
        /// </value>
        public int ReapProbeEndpointRetentionDays { get; set; }

        /// <summary>
        /// Time to wait before re-running machine consolidation job.
        /// </summary>
        public int ConsolidateMachinesFrequencyHours { get; set; }

        /// <summary>
        /// Gets or sets the time of day (GMT, 24 hour cycle) to start the machine summary consolidation.
        /// </summary>
        /// <value>
        /// The time of day that the machine summary consolidation process is started.
        /// </value>
        public int GroomMachineSummaryStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the Desktop Browser probe worker timespan.
        /// </summary>
        /// <value>
        /// The timespan in hours between consecutive Desktop Browser probes execution.
        /// </value>
        public int ProbeDesktopWorkerDefaultTimeSpanHours { get; set; }

        /// <summary>
        /// Gets or sets the Desktop Browser probe worker start up delay time.
        /// </summary>
        /// <value>
        /// The time after worker start before Desktop Browser probe execution.
        /// </value>
        public int ProbeDesktopWorkerStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets or sets the Desktop Browser probe worker retry time in case of exception.
        /// </summary>
        /// <value>
        /// The retry time in case of exception occured on the probe execution.
        /// </value>
        public int ProbeDesktopWorkerRetryHours { get; set; }

        /// <summary>
        /// Gets or sets the number of days to wait before re-running the session auto reconnects grooming.
        /// </summary>
        /// <value>
        /// The interval in days at which the session auto reconnects grooming process is run.
        /// </value>
        public int GroomSessionAutoReconnectsFrequencyDays { get; set; }

        /// <summary>
        /// Gets or sets the time to wait before starting the session auto reconnects grooming on initial start up.
        /// </summary>
        /// <value>
        /// The delay in minutes before the session auto reconnects grooming process is started.
        /// </value>
        public int GroomSessionAutoReconnectsStartupDelayMinutes { get; set; }

        /// <summary>
        /// Gets the shared configuration instance.
        /// </summary>
        /// <returns>The shared <see cref="MonitorSystemConfiguration"/> instance</returns>
        public static MonitorSystemConfiguration GetInstance()
        {
            // Every caller gets the same object, so a listener registered through it is notified
            // by any broadcast on that instance. The constructor is public, so separately
            // constructed instances have their own listeners.
            return _instance;
        }

        /// <summary>
        /// Registers a listener.
        /// </summary>
        /// <returns><see cref="IMonitorSystemConfiguration"/></returns>
        public IMonitorSystemConfiguration RegisterListener(Action<IMonitorSystemConfiguration> callback)
        {
            // A null callback is ignored and null is returned. A non-null callback yields this
            // instance, so callers can test the result to see whether registration happened.
            IMonitorSystemConfiguration returnValue = null;
            if (callback != null)
            {
                lock (_rootObject)
                {
                    // Delegate combination appends to the invocation list. Registering the same
                    // callback twice makes it run twice per broadcast, and nothing here removes a
                    // listener.
                    ConfigUpdateDelegates += callback;
                    returnValue = this;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Broadcasts the settings.
        /// </summary>
        public void BroadcastSettings()
        {
            // Callbacks run synchronously on the calling thread while the lock is held. A callback
            // that registers another listener on the same thread re-enters the lock, which is
            // allowed, but a callback that waits on another thread that needs this lock would
            // block.
            lock (_rootObject)
            {
                // Without the null check, a broadcast made before any registration would throw
                // when invoking the delegate.
                if ((ConfigUpdateDelegates != null) && (ConfigUpdateDelegates.GetInvocationList().Any()))
                {
                    // Listeners run in registration order and receive this instance. If one
                    // throws, later listeners are not called and the exception reaches the caller
                    // of BroadcastSettings.
                    ConfigUpdateDelegates(this);
                }
            }
        }
    }
}
