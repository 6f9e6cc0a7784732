/*
 * Runs a set of periodic database clean-up jobs, one scheduler callback per DataManagementTask.
 * Each job opens a database context, calls the matching DataManagementRepository grooming method
 * and then queues its own next run. StartWorker queues every job once after its startup delay, and
 * StopWorker clears Running and cancels the latest token kept per task in _schedulingTokens.
 * ConfigChangeListener refreshes retention, run interval, startup delay, retry settings and start
 * hour from lambda maps built lazily by InitMaps, while SiteServicesChangeListener tracks the
 * grooming lease. A job does database work only while the lease is held and Running is true,
 * retries a failed run up to _defaultRetryCount times, and splits the four process-utilization
 * jobs into parallel slices when there are more than 10000 machines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Monitor.Logic;
using System.Threading.Tasks;


namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Worker holding the per-task scheduling tables and the scheduler callbacks that use them. It
    /// overrides the base's start, stop and change-listener hooks, and every job callback reads the
    /// shared fields below when it computes its next run.
    /// </summary>
    public class GroomingWorker : MonitorWorker
    {
        /// <summary>
        /// Hour of day (0 to 23) passed to GetNextScheduleDays by every day-based job. It starts at
        /// 0 and changes only when a configuration supplies a GroomStartHour inside that range, so
        /// an out-of-range value leaves the last accepted hour in place.
        /// </summary>
        private int _defaultRunningTimeOfDay;

        /// <summary>
        /// Retention period per task. It is seeded with defaults and then overwritten by
        /// SetGroomingDefaultRetention for every task in the retention map; for example, a
        /// GroomTaskLogRetentionDays of 45 stores TimeSpan.FromDays(45) under
        /// GroomTaskLogExecution. Tasks with no retention mapping, such as
        /// GroomApplicationInstancesExecution, keep the value set here.
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultGroomingTimeSpans = new Dictionary<DataManagementTask, TimeSpan>
        {
            /* Data Manager Grooming */
            {DataManagementTask.GroomSessionsExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomSummariesExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomFailuresExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomLoadIndexesExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomDeletedExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomTaskLogExecution, TimeSpan.FromDays(30)},
            {DataManagementTask.GroomMachineHotfixLogExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomApplicationInstancesExecution, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomApplicationErrorsExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomApplicationFaultsExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomNotificationLog, TimeSpan.FromDays(30)},
            {DataManagementTask.GroomResourceUtilization, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomResourceUtilizationSummaryData, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomProcessUtilizationData, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomProcessUtilizationMinuteData, TimeSpan.FromDays(3)},
            {DataManagementTask.GroomProcessUtilizationHourData, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomProcessUtilizationDayData, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomSessionMetricsData, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomMachineMetricData, TimeSpan.FromDays(3)},
            {DataManagementTask.GroomMachineMetricDaySummaryData, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomApplicationProbeLog, TimeSpan.FromDays(7)},
            {DataManagementTask.GroomSessionAutoReconnectsExecution, TimeSpan.FromDays(7)}
        };

        /// <summary>
        /// Interval between regular runs per task. Day-based jobs read it through TimeSpan.Days,
        /// and the hour-based jobs (process raw, minute and hour data, session metrics) read it
        /// through TimeSpan.Hours. Each entry must therefore be whole in the unit its job reads:
        /// FromHours(2).Days is 0 and FromDays(1).Hours is 0. The seven summary jobs have no entry
        /// of their own and all read GroomSummariesExecution.
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultRunningTimeSpan = new Dictionary<DataManagementTask, TimeSpan>
        {
            /* Data Manager Grooming */
            {DataManagementTask.GroomSessionsExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomSummariesExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomFailuresExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomLoadIndexesExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomDeletedExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomTaskLogExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomMachineHotfixLogExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomApplicationInstancesExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomApplicationErrorsExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomApplicationFaultsExecution, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomNotificationLog, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomResourceUtilization, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomResourceUtilizationSummaryData, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomProcessUtilizationData, TimeSpan.FromHours(2)},
            {DataManagementTask.GroomProcessUtilizationMinuteData, TimeSpan.FromHours(4)},
            {DataManagementTask.GroomProcessUtilizationHourData, TimeSpan.FromHours(12)},
            {DataManagementTask.GroomProcessUtilizationDayData, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomSessionMetricsData, TimeSpan.FromHours(2)},
            {DataManagementTask.GroomMachineMetricData, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomMachineMetricDaySummaryData, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomApplicationProbeLog, TimeSpan.FromDays(1)},
            {DataManagementTask.GroomSessionAutoReconnectsExecution, TimeSpan.FromDays(1)}
        };

        /// <summary>
        /// Upper bound on the retry counter carried in a job's scheduler state. With 3, a failing
        /// job runs at most four times (the first run plus three retries) before it falls back to
        /// its regular schedule. Replaced by DatabaseWorkerRetryCount on each configuration change.
        /// </summary>
        private int _defaultRetryCount = 3;
        /// <summary>
        /// Delay before a failed run is tried again. Replaced on each configuration change by
        /// GroomRetryMinutes; for example, 15 becomes TimeSpan.FromMinutes(15).
        /// </summary>
        private TimeSpan _defaultRetrySpan = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Latest scheduler token per task. Every Schedule call overwrites the entry, whether it
        /// queues a first run, a retry or a regular rerun, so at any moment the map holds only the
        /// most recently queued run of each job.
        /// </summary>
        private Dictionary<DataManagementTask, int> _schedulingTokens = new Dictionary<DataManagementTask, int>();
        /// <summary>
        /// Grooming lease flag copied from the last lease-state change. It is false until the first
        /// change arrives. While it is false, every job skips its database work but still queues
        /// its next regular run, so jobs resume on their own once the lease is granted.
        /// </summary>
        private bool _leaseHeld;

        /// <summary>
        /// Delay from StartWorker to each job's first run, also passed to GetNextScheduleDays as
        /// the offset for day-based reruns. Defaults differ per task, so first runs fall at
        /// different times, from 10 minutes for session metrics to 160 for session auto-reconnects.
        /// This is the only table with an entry for every one of the 28 scheduled jobs, and
        /// StartWorker looks each one up by key, so a missing entry throws KeyNotFoundException
        /// there.
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultStartupDelayTimeSpans = new Dictionary<DataManagementTask, TimeSpan>
        {
            /* Data Manager Grooming */
            {DataManagementTask.GroomSessionsExecution, TimeSpan.FromMinutes(40)},
            {DataManagementTask.GroomLoadIndexesExecution, TimeSpan.FromMinutes(42)},
            {DataManagementTask.GroomFailuresExecution, TimeSpan.FromMinutes(43)},
            {DataManagementTask.GroomDeletedExecution, TimeSpan.FromMinutes(44)},
            {DataManagementTask.GroomTaskLogExecution, TimeSpan.FromMinutes(45)},
            {DataManagementTask.GroomMachineHotfixLogExecution, TimeSpan.FromMinutes(46)},
            {DataManagementTask.GroomApplicationInstancesExecution, TimeSpan.FromMinutes(47)},
            {DataManagementTask.GroomApplicationErrorsExecution, TimeSpan.FromMinutes(25)},
            {DataManagementTask.GroomApplicationFaultsExecution, TimeSpan.FromMinutes(35)},
            {DataManagementTask.GroomNotificationLog, TimeSpan.FromMinutes(48)},
            {DataManagementTask.GroomResourceUtilization, TimeSpan.FromMinutes(49)},
            {DataManagementTask.GroomResourceUtilizationSummaryData, TimeSpan.FromMinutes(20)},
            {DataManagementTask.GroomProcessUtilizationData, TimeSpan.FromMinutes(20)},
            {DataManagementTask.GroomProcessUtilizationMinuteData, TimeSpan.FromMinutes(40)},
            {DataManagementTask.GroomProcessUtilizationHourData, TimeSpan.FromMinutes(60)},
            {DataManagementTask.GroomProcessUtilizationDayData, TimeSpan.FromMinutes(90)},
            {DataManagementTask.GroomSessionMetricsData, TimeSpan.FromMinutes(10)},
            {DataManagementTask.GroomMachineMetricData, TimeSpan.FromMinutes(50)},
            {DataManagementTask.GroomMachineMetricDaySummaryData, TimeSpan.FromMinutes(51)},
            {DataManagementTask.GroomSessionActivitySummary, TimeSpan.FromMinutes(120)},
            {DataManagementTask.GroomFailureLogSummary, TimeSpan.FromMinutes(125)},
            {DataManagementTask.GroomLoadIndexSummary, TimeSpan.FromMinutes(130)},
            {DataManagementTask.GroomApplicationInstanceSummary, TimeSpan.FromMinutes(135)},
            {DataManagementTask.GroomServerOSDesktopSummary, TimeSpan.FromMinutes(140)},
            {DataManagementTask.GroomDesktopOSDesktopSummary, TimeSpan.FromMinutes(145)},
            {DataManagementTask.GroomApplicationProbeLog, TimeSpan.FromMinutes(150)},
            {DataManagementTask.GroomMachineSummary, TimeSpan.FromMinutes(155)},
            {DataManagementTask.GroomSessionAutoReconnectsExecution, TimeSpan.FromMinutes(160)},
        };
        /// <summary>
        /// Task count returned by GetNumberofTaskRequired. It starts at 1 and is assigned only
        /// inside that method, when the machine count exceeds 10000; the value persists on the
        /// instance between calls.
        /// </summary>
        private int numTasks = 1;

        /// <summary>
        /// Lambdas reading retention days from a configuration, keyed by task. Filled by InitMaps
        /// on first access through RetentionTasks and read by SetGroomingDefaultRetention.
        /// </summary>
        private readonly Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> _retentionTaskMap = new Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>>();
        /// <summary>
        /// Lambdas reading run frequency in days from a configuration. SetGroomingDefaultFrequency
        /// stores the results in _defaultRunningTimeSpan as whole days.
        /// </summary>
        private readonly Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> _frequencyTaskMap = new Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>>();
        /// <summary>
        /// Lambdas reading run frequency in hours, only for the four hour-based jobs; their keys
        /// never overlap those of the day-frequency map.
        /// </summary>
        private readonly Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> _frequencyHourTaskMap = new Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>>();
        /// <summary>
        /// Lambdas reading startup delay in minutes. This map covers the seven summary jobs too,
        /// but not GroomApplicationInstancesExecution, whose delay stays at its default.
        /// </summary>
        private readonly Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> _startupDelayTaskMap = new Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>>();

        /// <summary>
        /// Command timeout set on every context used by the four process-utilization jobs,
        /// including each parallel slice's own context. Other jobs set 600 or 300, or leave the
        /// timeout as the context provides it.
        /// </summary>
        private const int processDataGroomingDbTimeOut = 3600;

        public GroomingWorker() : base() { }
        public GroomingWorker(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext) { }

        #region MonitorWorker Impl

        /// <summary>
        /// Fixed name; every instance reports the same value whatever site context it was built
        /// with.
        /// </summary>
        public override string Name
        {
            get
            {
                return "GroomingWorker";
            }
        }

        /// <summary>
        /// Set true by StartWorker and false by StopWorker. Each job checks it before its database
        /// work and again before queuing its next regular run, so clearing it ends each job's
        /// rescheduling chain.
        /// </summary>
        public override bool Running { get; protected set; }

        /// <summary>
        /// Queues the first run of all 28 jobs, each with a null state, meaning retry count 0, and
        /// its entry from _defaultStartupDelayTimeSpans. The Running check makes a second call do
        /// nothing beyond the trace message, so no job is queued twice.
        /// </summary>
        public override void StartWorker()
        {
            // Logged on every call, including calls that find the worker already running.
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting the grooming service");
            if(!Running)
            {
                // Set before any job is queued. The jobs check Running, so a job with a zero
                // startup delay still sees it true.
                Running = true;
                /* Data Manager Grooming */
                _schedulingTokens[DataManagementTask.GroomSessionsExecution] = MonitorScheduler.Instance.Schedule(GroomSessionData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionsExecution]);
                _schedulingTokens[DataManagementTask.GroomLoadIndexesExecution] = MonitorScheduler.Instance.Schedule(GroomLoadIndexData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomLoadIndexesExecution]);
                _schedulingTokens[DataManagementTask.GroomFailuresExecution] = MonitorScheduler.Instance.Schedule(GroomFailureData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomFailuresExecution]);
                _schedulingTokens[DataManagementTask.GroomDeletedExecution] = MonitorScheduler.Instance.Schedule(GroomDeletedData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomDeletedExecution]);
                _schedulingTokens[DataManagementTask.GroomTaskLogExecution] = MonitorScheduler.Instance.Schedule(GroomTaskLogData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomTaskLogExecution]);
                _schedulingTokens[DataManagementTask.GroomMachineHotfixLogExecution] = MonitorScheduler.Instance.Schedule(GroomMachineHotfixLogData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineHotfixLogExecution]);
                _schedulingTokens[DataManagementTask.GroomApplicationInstancesExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationInstances, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationInstancesExecution]);
                _schedulingTokens[DataManagementTask.GroomApplicationErrorsExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationErrors, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationErrorsExecution]);
                _schedulingTokens[DataManagementTask.GroomApplicationFaultsExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationFaults, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationFaultsExecution]);
                _schedulingTokens[DataManagementTask.GroomNotificationLog] = MonitorScheduler.Instance.Schedule(GroomNotificationLog, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomNotificationLog]);
                _schedulingTokens[DataManagementTask.GroomResourceUtilization] = MonitorScheduler.Instance.Schedule(GroomResourceUtilization, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomResourceUtilization]);
                _schedulingTokens[DataManagementTask.GroomResourceUtilizationSummaryData] = MonitorScheduler.Instance.Schedule(GroomResourceUtilizationSummaryData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomResourceUtilizationSummaryData]);
                // The four process-utilization jobs first run after 20, 40, 60 and 90 minutes by
                // default, in that order.
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomProcessUtilizationData]);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationMinuteData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationMinuteData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomProcessUtilizationMinuteData]);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationHourData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationHourData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomProcessUtilizationHourData]);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationDayData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationDayData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomProcessUtilizationDayData]);
                // Session metrics has the shortest default first delay, 10 minutes, and afterwards
                // reschedules by hours.
                _schedulingTokens[DataManagementTask.GroomSessionMetricsData] = MonitorScheduler.Instance.Schedule(GroomSessionMetricsData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionMetricsData]);
                _schedulingTokens[DataManagementTask.GroomMachineMetricData] = MonitorScheduler.Instance.Schedule(GroomMachineMetricData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineMetricData]);
                _schedulingTokens[DataManagementTask.GroomMachineMetricDaySummaryData] = MonitorScheduler.Instance.Schedule(GroomMachineMetricDaySummaryData, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineMetricDaySummaryData]);
                // The seven summary jobs first run at 120, 125, 130, 135, 140, 145 and 155 minutes
                // by default, with the probe-log job at 150 in between.
                _schedulingTokens[DataManagementTask.GroomSessionActivitySummary] = MonitorScheduler.Instance.Schedule(GroomSessionActivitySummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionActivitySummary]);
                _schedulingTokens[DataManagementTask.GroomFailureLogSummary] = MonitorScheduler.Instance.Schedule(GroomFailureLogSummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomFailureLogSummary]);
                _schedulingTokens[DataManagementTask.GroomLoadIndexSummary] = MonitorScheduler.Instance.Schedule(GroomLoadIndexSummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomLoadIndexSummary]);
                _schedulingTokens[DataManagementTask.GroomApplicationInstanceSummary] = MonitorScheduler.Instance.Schedule(GroomApplicationInstanceSummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationInstanceSummary]);
                _schedulingTokens[DataManagementTask.GroomServerOSDesktopSummary] = MonitorScheduler.Instance.Schedule(GroomServerOSDesktopSummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomServerOSDesktopSummary]);
                _schedulingTokens[DataManagementTask.GroomDesktopOSDesktopSummary] = MonitorScheduler.Instance.Schedule(GroomDesktopOSDesktopSummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomDesktopOSDesktopSummary]);
                // Task key GroomApplicationProbeLog is paired with the callback
                // GroomApplicationProbeLogs. Key and callback names need not match, but the job
                // must use this same key when it stores tokens and reads its tables.
                _schedulingTokens[DataManagementTask.GroomApplicationProbeLog] = MonitorScheduler.Instance.Schedule(GroomApplicationProbeLogs, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationProbeLog]);
                _schedulingTokens[DataManagementTask.GroomMachineSummary] = MonitorScheduler.Instance.Schedule(GroomMachineSummary, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineSummary]);
                _schedulingTokens[DataManagementTask.GroomSessionAutoReconnectsExecution] = MonitorScheduler.Instance.Schedule(GroomSessionAutoReconnects, null, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionAutoReconnectsExecution]);
            }
        }

        /// <summary>
        /// Clears Running before cancelling. A job already executing therefore sees false at its
        /// end and does not queue another regular run. Only the latest token per task is cancelled.
        /// The tables, maps and lease flag are left as they are, so a later StartWorker can queue
        /// every job again with the current settings.
        /// </summary>
        public override void StopWorker()
        {
            Running = false;
            foreach(var token in _schedulingTokens.Values)
                MonitorScheduler.Instance.Cancel(token);
        }

        /// <summary>
        /// Applies a new configuration. The four Set calls refresh the per-task tables from the
        /// lambda maps, and then retry delay, retry count and start hour are replaced. Runs already
        /// queued keep the delay they were given; the new values are read when each job next
        /// computes a schedule.
        /// </summary>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            // Retention is stored first; it only writes _defaultGroomingTimeSpans, which the
            // scheduling code here does not read.
            SetGroomingDefaultRetention(newConfig);
            SetGroomingDefaultFrequency(newConfig);
            // The day and hour frequency maps share no task, so these two calls write disjoint
            // entries of _defaultRunningTimeSpan and their order does not matter.
            SetGroomingDefaultFrequencyInHour(newConfig);
            SetGroomingStartupDelayTimeSpans(newConfig);
            // A GroomRetryMinutes of 0 gives TimeSpan.Zero as the retry delay.
            _defaultRetrySpan = TimeSpan.FromMinutes(newConfig.GroomRetryMinutes);
            // A count of 0 makes the first failure fall straight through to the regular schedule,
            // since 0 < 0 is false.
            _defaultRetryCount = newConfig.DatabaseWorkerRetryCount;
            // Accepts only hours 0 to 23. For example, 24 or -1 logs an error and keeps the
            // previous hour, which is 0 if no value was ever accepted.
            if(newConfig.GroomStartHour >= 0 && newConfig.GroomStartHour <= 23)
            {
                _defaultRunningTimeOfDay = newConfig.GroomStartHour;
            }
            else
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Configuration value for GroomStartHour of {0} is invalid. It must be an integer in the rage [0 - 23]. Reverting to default.", newConfig.GroomStartHour);
            }
            // Logs the hour actually in effect, which after a rejected value is the earlier
            // accepted one.
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Grooming Worker Start Time set to {0} (Possible values: [0 - 23])", _defaultRunningTimeOfDay);
        }

        /// <summary>
        /// A lease change only updates the flag. Nothing is queued or cancelled here, so each job
        /// picks up the new lease state the next time it fires.
        /// </summary>
        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            _leaseHeld = newLease.GroomingLease;
        }
        #endregion

        #region Private tasks

        /// <summary>
        /// Scheduler callback for deleted-data grooming, and the pattern the other jobs repeat. The
        /// state is null for a regular run and the retry count for a retry. If the gate is closed,
        /// nothing throws and the job just reschedules. On an exception it logs, and while retry is
        /// below _defaultRetryCount it queues itself with retry + 1 after _defaultRetrySpan. Once
        /// retries are used up, it falls through to the regular schedule with a null state, which
        /// restarts the count.
        /// </summary>
        private void GroomDeletedData(object state)
        {
            bool retryFlag = false;
            // Unboxes the retry count from the scheduler state; null means 0. Only the retry call
            // below queues this method with a non-null state, and it always passes an int, so the
            // cast matches.
            int retry = state == null ? 0 : (int)state;
            try
            {
                // All three conditions must hold. Running is tested last, so a run fired just
                // after StopWorker does no database work.
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    // Context and repository are disposed at the end of each run; nothing from the
                    // database is kept between runs.
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            // No CommandTimeout is set for this job, unlike the application-fault,
                            // application-error, resource, process and metric jobs.
                            dataManagementRepository.GroomDeletedData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // The method name logged here is this job's own name, so the log shows which job
                // failed.
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                // With the default count of 3, successive attempts carry states null, 1, 2 and 3.
                // The attempt with state 3 fails this test and reverts to the regular schedule.
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    // Records that a retry was queued so the regular rerun below is skipped.
                    // Without it, the job would have two pending runs and the token map would keep
                    // only the second.
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomDeletedExecution] = MonitorScheduler.Instance.Schedule(GroomDeletedData, retry, _defaultRetrySpan);
                }
            }
            // Reached after success, after a closed gate, or after a failure with retries used up.
            // The new run gets a null state, so its retry count starts again from 0.
            if(Running && !retryFlag)
            {
                // Interval days, start hour and startup delay together give the delay to the next
                // run. With defaults, 1 day, hour 0 and 44 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomDeletedExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomDeletedExecution]);
                _schedulingTokens[DataManagementTask.GroomDeletedExecution] = MonitorScheduler.Instance.Schedule(GroomDeletedData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Failure-data job following the GroomDeletedData pattern. It is keyed by
        /// GroomFailuresExecution for its token, interval and delay, with defaults of a 1-day
        /// interval and a 43-minute delay.
        /// </summary>
        private void GroomFailureData(object state)
        {
            bool retryFlag = false;
            // A null state is a regular run (retry 0); an int state is the attempt number of a
            // retry.
            int retry = state == null ? 0 : (int)state;
            try
            {
                // Without the lease, without a configured database, or after StopWorker, the body
                // is skipped and the method falls through to its regular reschedule.
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomFailureData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // The exception text, including its stack, goes into the data-management log; the
                // exception is not rethrown to the scheduler.
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // Retries reuse the same callback with the counter already incremented; the
                    // first failure queues state 1, the second state 2.
                    _schedulingTokens[DataManagementTask.GroomFailuresExecution] = MonitorScheduler.Instance.Schedule(GroomFailureData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Defaults pass 1 day, the configured start hour and 43 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomFailuresExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomFailuresExecution]);
                _schedulingTokens[DataManagementTask.GroomFailuresExecution] = MonitorScheduler.Instance.Schedule(GroomFailureData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Load-index job following the GroomDeletedData pattern, keyed by
        /// GroomLoadIndexesExecution, with defaults of a 1-day interval and a 42-minute delay.
        /// </summary>
        private void GroomLoadIndexData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            // Runs on the context's own command timeout, since none is set above.
                            dataManagementRepository.GroomLoadIndexData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // The retry token replaces the one that fired this run, so StopWorker would
                    // cancel the pending retry.
                    _schedulingTokens[DataManagementTask.GroomLoadIndexesExecution] = MonitorScheduler.Instance.Schedule(GroomLoadIndexData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 42 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomLoadIndexesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomLoadIndexesExecution]);
                _schedulingTokens[DataManagementTask.GroomLoadIndexesExecution] = MonitorScheduler.Instance.Schedule(GroomLoadIndexData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Session-data job following the GroomDeletedData pattern, keyed by
        /// GroomSessionsExecution, with defaults of a 1-day interval and a 40-minute delay; its
        /// default retention is 7 days.
        /// </summary>
        private void GroomSessionData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomSessionData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // After this, retryFlag keeps the regular reschedule below from also running.
                    _schedulingTokens[DataManagementTask.GroomSessionsExecution] = MonitorScheduler.Instance.Schedule(GroomSessionData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // The first run uses the 40-minute startup delay alone; later runs also take the
                // interval and start hour into account.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSessionsExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionsExecution]);
                _schedulingTokens[DataManagementTask.GroomSessionsExecution] = MonitorScheduler.Instance.Schedule(GroomSessionData, null, nextSchedule);
            }
        }

        /// <summary>
        /// First of the seven summary jobs. Its token and startup delay are keyed by
        /// GroomSessionActivitySummary, but its interval comes from the shared
        /// GroomSummariesExecution entry, so GroomSummariesFrequencyDays moves all seven jobs at
        /// once.
        /// </summary>
        private void GroomSessionActivitySummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            // The repository method for this summary is called with no arguments;
                            // no command timeout is set.
                            dataManagementRepository.GroomSessionActivitySummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // Retries stay under this job's own key, not the shared summary key.
                    _schedulingTokens[DataManagementTask.GroomSessionActivitySummary] = MonitorScheduler.Instance.Schedule(GroomSessionActivitySummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // The interval uses the shared summary entry (1 day by default) and the delay uses
                // this job's own entry (120 minutes by default).
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionActivitySummary]);
                _schedulingTokens[DataManagementTask.GroomSessionActivitySummary] = MonitorScheduler.Instance.Schedule(GroomSessionActivitySummary, null, nextSchedule);
            }
        }

        /// <summary>
        /// Second summary job, keyed by GroomFailureLogSummary for its token and delay (default 125
        /// minutes), with the shared summary interval.
        /// </summary>
        private void GroomFailureLogSummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomFailureLogSummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // The retry uses the same key the regular schedule uses, so only one pending
                    // run per job is tracked.
                    _schedulingTokens[DataManagementTask.GroomFailureLogSummary] = MonitorScheduler.Instance.Schedule(GroomFailureLogSummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Default arguments: 1 day from the summary entry, the start hour, and 125
                // minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomFailureLogSummary]);
                _schedulingTokens[DataManagementTask.GroomFailureLogSummary] = MonitorScheduler.Instance.Schedule(GroomFailureLogSummary, null, nextSchedule);
            }
        }

        /// <summary>
        /// Load-index summary job, keyed by GroomLoadIndexSummary, with a 130-minute default delay
        /// and the shared summary interval.
        /// </summary>
        private void GroomLoadIndexSummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomLoadIndexSummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomLoadIndexSummary] = MonitorScheduler.Instance.Schedule(GroomLoadIndexSummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Default arguments: 1 day, the start hour, and 130 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomLoadIndexSummary]);
                _schedulingTokens[DataManagementTask.GroomLoadIndexSummary] = MonitorScheduler.Instance.Schedule(GroomLoadIndexSummary, null, nextSchedule);
            }
        }

        /// <summary>
        /// Application-instance summary job, keyed by GroomApplicationInstanceSummary, with a
        /// 135-minute default delay and the shared summary interval.
        /// </summary>
        private void GroomApplicationInstanceSummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                // The gate here tests the lease and Running only.
                if(_leaseHeld && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomApplicationInstanceSummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomApplicationInstanceSummary] = MonitorScheduler.Instance.Schedule(GroomApplicationInstanceSummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Default arguments: 1 day, the start hour, and 135 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationInstanceSummary]);
                _schedulingTokens[DataManagementTask.GroomApplicationInstanceSummary] = MonitorScheduler.Instance.Schedule(GroomApplicationInstanceSummary, null, nextSchedule);
            }
        }

        /// <summary>
        /// Server-OS desktop summary job, keyed by GroomServerOSDesktopSummary, with a 140-minute
        /// default delay and the shared summary interval.
        /// </summary>
        private void GroomServerOSDesktopSummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomServerOSDesktopSummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomServerOSDesktopSummary] = MonitorScheduler.Instance.Schedule(GroomServerOSDesktopSummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Default arguments: 1 day, the start hour, and 140 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomServerOSDesktopSummary]);
                _schedulingTokens[DataManagementTask.GroomServerOSDesktopSummary] = MonitorScheduler.Instance.Schedule(GroomServerOSDesktopSummary, null, nextSchedule);
            }
        }

        /// <summary>
        /// Desktop-OS desktop summary job, keyed by GroomDesktopOSDesktopSummary, with a 145-minute
        /// default delay and the shared summary interval.
        /// </summary>
        private void GroomDesktopOSDesktopSummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomDesktopOSDesktopSummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomDesktopOSDesktopSummary] = MonitorScheduler.Instance.Schedule(GroomDesktopOSDesktopSummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Default arguments: 1 day, the start hour, and 145 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomDesktopOSDesktopSummary]);
                _schedulingTokens[DataManagementTask.GroomDesktopOSDesktopSummary] = MonitorScheduler.Instance.Schedule(GroomDesktopOSDesktopSummary, null, nextSchedule);
            }
        }
        /// <summary>
        /// Machine summary job, the last of the seven sharing the summary interval, keyed by
        /// GroomMachineSummary with a 155-minute default delay.
        /// </summary>
        private void GroomMachineSummary(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                // With virtual sites initialised, the site's own connection string must be set.
                // Otherwise the global database configuration must be set.
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomMachineSummary();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomMachineSummary] = MonitorScheduler.Instance.Schedule(GroomMachineSummary, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Default arguments: 1 day, the start hour, and 155 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSummariesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineSummary]);
                _schedulingTokens[DataManagementTask.GroomMachineSummary] = MonitorScheduler.Instance.Schedule(GroomMachineSummary, null, nextSchedule);
            }
        }

        /// <summary>
        /// Task-log job following the GroomDeletedData pattern, keyed by GroomTaskLogExecution,
        /// with a 1-day interval and 45-minute delay by default; its default retention is 30 days.
        /// </summary>
        private void GroomTaskLogData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomTaskLogData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomTaskLogExecution] = MonitorScheduler.Instance.Schedule(GroomTaskLogData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 45 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomTaskLogExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomTaskLogExecution]);
                _schedulingTokens[DataManagementTask.GroomTaskLogExecution] = MonitorScheduler.Instance.Schedule(GroomTaskLogData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Hotfix-log job following the GroomDeletedData pattern, keyed by
        /// GroomMachineHotfixLogExecution, with a 1-day interval and 46-minute delay by default.
        /// Its delay comes from the configuration's GroomMachineHotfixLogDelayMinutes.
        /// </summary>
        private void GroomMachineHotfixLogData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomMachineHotfixLogData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomMachineHotfixLogExecution] = MonitorScheduler.Instance.Schedule(GroomMachineHotfixLogData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 46 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomMachineHotfixLogExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineHotfixLogExecution]);
                _schedulingTokens[DataManagementTask.GroomMachineHotfixLogExecution] = MonitorScheduler.Instance.Schedule(GroomMachineHotfixLogData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Application-instance job following the GroomDeletedData pattern, keyed by
        /// GroomApplicationInstancesExecution. No configuration map has an entry for this task, so
        /// ConfigChangeListener never changes its 1-day interval or its 47-minute delay.
        /// </summary>
        private void GroomApplicationInstances(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomApplicationInstances();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomApplicationInstancesExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationInstances, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Always 1 day, the start hour and 47 minutes, for the reason given above.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomApplicationInstancesExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationInstancesExecution]);
                _schedulingTokens[DataManagementTask.GroomApplicationInstancesExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationInstances, null, nextSchedule);
            }
        }

        /// <summary>
        /// Application-fault job following the GroomDeletedData pattern, keyed by
        /// GroomApplicationFaultsExecution, with a 1-day interval and a 35-minute delay by default;
        /// its default retention is 1 day.
        /// </summary>
        private void GroomApplicationFaults(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        // Set on the context before the repository is built, so the grooming
                        // commands run with 600 rather than the context's own value.
                        context.CommandTimeout = 600;
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomApplicationFaults();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // The retry runs with the same raised timeout, since each run builds a fresh
                    // context and sets it again.
                    _schedulingTokens[DataManagementTask.GroomApplicationFaultsExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationFaults, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 35 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomApplicationFaultsExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationFaultsExecution]);
                _schedulingTokens[DataManagementTask.GroomApplicationFaultsExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationFaults, null, nextSchedule);
            }
        }

        /// <summary>
        /// Application-error job following the GroomDeletedData pattern, keyed by
        /// GroomApplicationErrorsExecution, with a 1-day interval and a 25-minute delay by default,
        /// the earliest first run among the day-based jobs.
        /// </summary>
        private void GroomApplicationErrors(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        // Same 600 timeout as the fault job, set before the repository is created.
                        context.CommandTimeout = 600;
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomApplicationErrors();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomApplicationErrorsExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationErrors, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 25 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomApplicationErrorsExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationErrorsExecution]);
                _schedulingTokens[DataManagementTask.GroomApplicationErrorsExecution] = MonitorScheduler.Instance.Schedule(GroomApplicationErrors, null, nextSchedule);
            }
        }

        /// <summary>
        /// Notification-log job following the GroomDeletedData pattern, keyed by
        /// GroomNotificationLog, with a 1-day interval and a 48-minute delay by default; its
        /// default retention is 30 days.
        /// </summary>
        private void GroomNotificationLog(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            // The repository method here is GroomNotificationLogData, whose name
                            // differs from this callback's.
                            dataManagementRepository.GroomNotificationLogData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomNotificationLog] = MonitorScheduler.Instance.Schedule(GroomNotificationLog, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 48 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomNotificationLog].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomNotificationLog]);
                _schedulingTokens[DataManagementTask.GroomNotificationLog] = MonitorScheduler.Instance.Schedule(GroomNotificationLog, null, nextSchedule);
            }
        }

        /// <summary>
        /// Resource-usage job following the GroomDeletedData pattern, keyed by
        /// GroomResourceUtilization, with a 1-day interval and a 49-minute delay by default.
        /// </summary>
        private void GroomResourceUtilization(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        // Raised to 600 before the repository call, as for the other resource and
                        // application jobs.
                        context.CommandTimeout = 600;
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomResourceUtilizationData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomResourceUtilization] = MonitorScheduler.Instance.Schedule(GroomResourceUtilization, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 49 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomResourceUtilization].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomResourceUtilization]);
                _schedulingTokens[DataManagementTask.GroomResourceUtilization] = MonitorScheduler.Instance.Schedule(GroomResourceUtilization, null, nextSchedule);
            }
        }

        /// <summary>
        /// Resource-usage summary job following the GroomDeletedData pattern, keyed by
        /// GroomResourceUtilizationSummaryData, with a 1-day interval and a 20-minute delay by
        /// default.
        /// </summary>
        private void GroomResourceUtilizationSummaryData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        context.CommandTimeout = 600;
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomResourceUtilizationSummaryData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomResourceUtilizationSummaryData] = MonitorScheduler.Instance.Schedule(GroomResourceUtilizationSummaryData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 20 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomResourceUtilizationSummaryData].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomResourceUtilizationSummaryData]);
                _schedulingTokens[DataManagementTask.GroomResourceUtilizationSummaryData] = MonitorScheduler.Instance.Schedule(GroomResourceUtilizationSummaryData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Raw process-usage job. It adds parallel slicing to the GroomDeletedData pattern: the
        /// machine count decides between one repository call and several concurrent ones, each on
        /// its own context. Any slice failure becomes one exception for the outer catch, so retries
        /// cover the whole job. It reschedules by hours, 2 by default.
        /// </summary>
        private void GroomProcessUtilizationData(object state)
        {
            // Traced on every call, also when the gate below is closed.
            StaticLogHelper<DataManagementLogSourceFactory>.TraceEntryExit("GroomProcessUtilizationData called..");
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    // The offset starts at 0 and grows by limit for each slice, so slices get
                    // consecutive offsets.
                    int offset = 0;
                    int limit = 0;
                    // Opens a separate context to count machines and sets limit through the ref
                    // argument; the return value picks the path below.
                    int taskCount = GetNumberofTaskRequired(ref limit);
                    // Single path: one repository call with offset 0 and the limit set by the
                    // count.
                    if(taskCount == 1)
                    {
                        using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            context.CommandTimeout = processDataGroomingDbTimeOut;
                            using (var dataManagementRepository = new DataManagementRepository(context))
                            {
                                dataManagementRepository.GroomProcessUtilizationData(offset, limit);
                            }
                        }
                    }
                    else
                    {
                        // Parallel path: for example, 25000 machines gives 3 tasks, with offsets
                        // 0, 10000 and 20000 and limit 10000 for each.
                        var tasks = new Task<bool>[taskCount];

                        for (int itr=0; itr < tasks.Length; itr++)
                        {
                            // The offset is handed to StartNew as the task state because offset
                            // changes on each loop pass; limit is captured but no longer changes
                            // once the loop starts.
                            var localOffset = offset;
                            tasks[itr] = Task.Factory.StartNew(objLocalOffset =>
                            {
                                bool taskExecuted = false;
                                try
                                {
                                    // Each slice builds its own context and repository, so no
                                    // context is used by two threads.
                                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                    {
                                        context.CommandTimeout = processDataGroomingDbTimeOut;
                                        using (var dataManagementRepository = new DataManagementRepository(context))
                                        {
                                            dataManagementRepository.GroomProcessUtilizationData((int)objLocalOffset, limit);
                                        }
                                    }
                                    taskExecuted = true;
                                }
                                catch (Exception e)
                                {
                                    // Logs the slice's offset and turns the failure into a false
                                    // result instead of a faulted task.
                                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running task:{0}. {1} Exception:{2}", (int)objLocalOffset, MethodBase.GetCurrentMethod().Name, e.ToString());
                                }
                                // True only when the repository call returned without throwing.
                                return taskExecuted;
                            }, localOffset);

                            offset += limit;
                        }

                        // pull all the exceptions and don't let the program crash because of unhandled exception
                        try
                        {
                            // Blocks this scheduler callback until every slice has finished.
                            Task.WaitAll(tasks);
                        }
                        catch (Exception) { }

                        // Reading Result does not block here, because every task has finished.
                        var failedTasks = tasks.Where(x => !x.Result);

                        // One false slice fails the whole run; the retry then repeats every slice,
                        // including those that succeeded.
                        if (0 < failedTasks.Count())
                        {
                            throw new RepositoryException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "One or more grooming sub-tasks failed, rescheduling task:{0}.", MethodBase.GetCurrentMethod().Name));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // The retry passes through GetNumberofTaskRequired again, so the slice count
                    // follows the machine count at retry time.
                    _schedulingTokens[DataManagementTask.GroomProcessUtilizationData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Raw data is scheduled from the interval's hour component only (2 by default),
                // without start hour or startup delay.
                var nextSchedule = DataManagementRepository.GetNextScheduleForProcessUsageRaw(_defaultRunningTimeSpan[DataManagementTask.GroomProcessUtilizationData].Hours);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Minute-level process-usage job, built like GroomProcessUtilizationData with the same
        /// slicing and timeout, keyed by GroomProcessUtilizationMinuteData. Its interval is 4 hours
        /// and its first delay 40 minutes by default.
        /// </summary>
        private void GroomProcessUtilizationMinuteData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    int offset = 0;
                    int limit = 0;
                    // A fresh machine count is taken for this job; it is not shared with the
                    // raw-data job.
                    int taskCount = GetNumberofTaskRequired(ref limit);
                    if(taskCount == 1)
                    {
                        using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            context.CommandTimeout = processDataGroomingDbTimeOut;
                            using (var dataManagementRepository = new DataManagementRepository(context))
                            {
                                dataManagementRepository.GroomProcessUtilizationMinuteData(offset, limit);
                            }
                        }
                    }
                    else
                    {
                        // Slice count and offsets follow the same rule: ceiling of machines /
                        // 10000, offsets stepping by 10000.
                        var tasks = new Task<bool>[taskCount];

                        for (int itr=0; itr < tasks.Length; itr++)
                        {
                            var localOffset = offset;
                            // The task state carries this slice's offset; the lambda unboxes it
                            // for both the repository call and the error log.
                            tasks[itr] = Task.Factory.StartNew(objLocalOffset =>
                            {
                                bool taskExecuted = false;
                                try
                                {
                                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                    {
                                        context.CommandTimeout = processDataGroomingDbTimeOut;
                                        using (var dataManagementRepository = new DataManagementRepository(context))
                                        {
                                            dataManagementRepository.GroomProcessUtilizationMinuteData((int)objLocalOffset, limit);
                                        }
                                    }
                                    taskExecuted = true;
                                }
                                catch (Exception e)
                                {
                                    // A failing slice logs its offset so the failed range can be
                                    // found.
                                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running task:{0}. {1} Exception:{2}", (int)objLocalOffset, MethodBase.GetCurrentMethod().Name, e.ToString());
                                }
                                return taskExecuted;
                            }, localOffset);

                            offset += limit;
                        }

                        // pull all the exceptions and don't let the program crash because of unhandled exception
                        try
                        {
                            // Blocks until all slices are done, whatever their outcome.
                            Task.WaitAll(tasks);
                        }
                        catch (Exception) { }

                        var failedTasks = tasks.Where(x => !x.Result);

                        // Any false result makes this run count as failed for the retry logic
                        // below.
                        if (0 < failedTasks.Count())
                        {
                            throw new RepositoryException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "One or more grooming sub-tasks failed, rescheduling task:{0}.", MethodBase.GetCurrentMethod().Name));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomProcessUtilizationMinuteData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationMinuteData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Reads the hour component of the interval, 4 by default, through the minute-data
                // helper.
                var nextSchedule = DataManagementRepository.GetNextScheduleForProcessUsageMinutes(_defaultRunningTimeSpan[DataManagementTask.GroomProcessUtilizationMinuteData].Hours);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationMinuteData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationMinuteData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Hour-level process-usage job, built like the raw and minute jobs and keyed by
        /// GroomProcessUtilizationHourData. Its interval is 12 hours and its first delay 60 minutes
        /// by default.
        /// </summary>
        private void GroomProcessUtilizationHourData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    int offset = 0;
                    int limit = 0;
                    // Limit comes back through the ref argument and is read by every slice below.
                    int taskCount = GetNumberofTaskRequired(ref limit);
                    if(taskCount == 1)
                    {
                        using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            context.CommandTimeout = processDataGroomingDbTimeOut;
                            using (var dataManagementRepository = new DataManagementRepository(context))
                            {
                                dataManagementRepository.GroomProcessUtilizationHourData(offset, limit);
                            }
                        }
                    }
                    else
                    {
                        var tasks = new Task<bool>[taskCount];

                        for (int itr=0; itr < tasks.Length; itr++)
                        {
                            var localOffset = offset;
                            // Each slice's state is the offset it was created with: 0, then limit,
                            // then 2 × limit, and so on.
                            tasks[itr] = Task.Factory.StartNew(objLocalOffset =>
                            {
                                bool taskExecuted = false;
                                try
                                {
                                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                    {
                                        context.CommandTimeout = processDataGroomingDbTimeOut;
                                        using (var dataManagementRepository = new DataManagementRepository(context))
                                        {
                                            dataManagementRepository.GroomProcessUtilizationHourData((int)objLocalOffset, limit);
                                        }
                                    }
                                    taskExecuted = true;
                                }
                                catch (Exception e)
                                {
                                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running task:{0}. {1} Exception:{2}", (int)objLocalOffset, MethodBase.GetCurrentMethod().Name, e.ToString());
                                }
                                return taskExecuted;
                            }, localOffset);

                            // Advances to the next slice's offset after the task has been created
                            // with the current one.
                            offset += limit;
                        }

                        // pull all the exceptions and don't let the program crash because of unhandled exception
                        try
                        {
                            Task.WaitAll(tasks);
                        }
                        catch (Exception) { }

                        var failedTasks = tasks.Where(x => !x.Result);

                        // Failed slices turn into a RepositoryException caught by this method's
                        // outer handler.
                        if (0 < failedTasks.Count())
                        {
                            throw new RepositoryException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "One or more grooming sub-tasks failed, rescheduling task:{0}.", MethodBase.GetCurrentMethod().Name));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomProcessUtilizationHourData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationHourData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Uses the hour component of the interval, 12 by default; a configured 24 or more
                // would wrap, since TimeSpan.Hours is only 0 to 23.
                var nextSchedule = DataManagementRepository.GetNextScheduleForProcessUsageHours(_defaultRunningTimeSpan[DataManagementTask.GroomProcessUtilizationHourData].Hours);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationHourData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationHourData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Day-level process-usage job, sliced like the other process jobs but rescheduled by days
        /// with the start hour and startup delay. Its interval is 1 day and its first delay 90
        /// minutes by default.
        /// </summary>
        private void GroomProcessUtilizationDayData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    int offset = 0;
                    int limit = 0;
                    // Same machine count and slice sizing as the other three process jobs.
                    int taskCount = GetNumberofTaskRequired(ref limit);
                    if(taskCount == 1)
                    {
                        using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            context.CommandTimeout = processDataGroomingDbTimeOut;
                            using (var dataManagementRepository = new DataManagementRepository(context))
                            {
                                dataManagementRepository.GroomProcessUtilizationDayData(offset, limit);
                            }
                        }
                    }
                    else
                    {
                        var tasks = new Task<bool>[taskCount];

                        for (int itr=0; itr < tasks.Length; itr++)
                        {
                            var localOffset = offset;
                            // Each slice opens its own context with the 3600 timeout.
                            tasks[itr] = Task.Factory.StartNew(objLocalOffset =>
                            {
                                bool taskExecuted = false;
                                try
                                {
                                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                    {
                                        context.CommandTimeout = processDataGroomingDbTimeOut;
                                        using (var dataManagementRepository = new DataManagementRepository(context))
                                        {
                                            dataManagementRepository.GroomProcessUtilizationDayData((int)objLocalOffset, limit);
                                        }
                                    }
                                    taskExecuted = true;
                                }
                                catch (Exception e)
                                {
                                    StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running task:{0}. {1} Exception:{2}", (int)objLocalOffset, MethodBase.GetCurrentMethod().Name, e.ToString());
                                }
                                return taskExecuted;
                            }, localOffset);

                            offset += limit;
                        }

                        // pull all the exceptions and don't let the program crash because of unhandled exception
                        try
                        {
                            Task.WaitAll(tasks);
                        }
                        catch (Exception) { }

                        var failedTasks = tasks.Where(x => !x.Result);

                        // Any failed slice fails the run and feeds the retry counter.
                        if (0 < failedTasks.Count())
                        {
                            throw new RepositoryException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "One or more grooming sub-tasks failed, rescheduling task:{0}.", MethodBase.GetCurrentMethod().Name));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomProcessUtilizationDayData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationDayData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Unlike the other process jobs, this one goes through GetNextScheduleDays;
                // defaults pass 1 day, the start hour and 90 minutes.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomProcessUtilizationDayData].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomProcessUtilizationDayData]);
                _schedulingTokens[DataManagementTask.GroomProcessUtilizationDayData] = MonitorScheduler.Instance.Schedule(GroomProcessUtilizationDayData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Session-metrics job following the GroomDeletedData pattern, with a 300 command timeout.
        /// It reschedules by hours, 2 by default, and first runs after 10 minutes.
        /// </summary>
        private void GroomSessionMetricsData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        // Set to 300 before the repository is created; the machine-metric and
                        // probe-log jobs use the same value.
                        context.CommandTimeout = 300;
                        using (var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomSessionMetricsData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomSessionMetricsData] = MonitorScheduler.Instance.Schedule(GroomSessionMetricsData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // Only the interval's hour component is passed, so start hour and startup delay
                // play no part after the first run.
                var nextSchedule = DataManagementRepository.GetNextScheduleHours(_defaultRunningTimeSpan[DataManagementTask.GroomSessionMetricsData].Hours);
                _schedulingTokens[DataManagementTask.GroomSessionMetricsData] = MonitorScheduler.Instance.Schedule(GroomSessionMetricsData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Machine-metric job following the GroomDeletedData pattern with a 300 timeout, keyed by
        /// GroomMachineMetricData. It runs every day by default, 50 minutes after start the first
        /// time, and keeps 3 days by default.
        /// </summary>
        private void GroomMachineMetricData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        context.CommandTimeout = 300;
                        using (var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomMachineMetricData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomMachineMetricData] = MonitorScheduler.Instance.Schedule(GroomMachineMetricData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 50 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomMachineMetricData].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineMetricData]);
                _schedulingTokens[DataManagementTask.GroomMachineMetricData] = MonitorScheduler.Instance.Schedule(GroomMachineMetricData, null, nextSchedule);
            }
        }

        /// <summary>
        /// Machine-metric day-summary job, following the same pattern with a 300 timeout, keyed by
        /// GroomMachineMetricDaySummaryData, with a 1-day interval and a 51-minute delay by
        /// default.
        /// </summary>
        private void GroomMachineMetricDaySummaryData(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        context.CommandTimeout = 300;

                        using (var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomMachineMetricDaySummaryData();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomMachineMetricDaySummaryData] = MonitorScheduler.Instance.Schedule(GroomMachineMetricDaySummaryData, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 51 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomMachineMetricDaySummaryData].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomMachineMetricDaySummaryData]);
                _schedulingTokens[DataManagementTask.GroomMachineMetricDaySummaryData] = MonitorScheduler.Instance.Schedule(GroomMachineMetricDaySummaryData, null, nextSchedule);
            }
        }
        /// <summary>
        /// Probe-log job following the GroomDeletedData pattern with a 300 timeout, keyed by
        /// GroomApplicationProbeLog, with a 1-day interval and a 150-minute delay by default.
        /// </summary>
        private void GroomApplicationProbeLogs(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        context.CommandTimeout = 300;
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomApplicationProbeLogs();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    // Retries keep the GroomApplicationProbeLog key that StartWorker used for this
                    // callback.
                    _schedulingTokens[DataManagementTask.GroomApplicationProbeLog] = MonitorScheduler.Instance.Schedule(GroomApplicationProbeLogs, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 150 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomApplicationProbeLog].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomApplicationProbeLog]);
                _schedulingTokens[DataManagementTask.GroomApplicationProbeLog] = MonitorScheduler.Instance.Schedule(GroomApplicationProbeLogs, null, nextSchedule);
            }
        }

        /// <summary>
        /// Session auto-reconnect job following the GroomDeletedData pattern with a 300 timeout,
        /// keyed by GroomSessionAutoReconnectsExecution. It has the longest default first delay,
        /// 160 minutes, and then runs daily.
        /// </summary>
        private void GroomSessionAutoReconnects(object state)
        {
            bool retryFlag = false;
            int retry = state == null ? 0 : (int)state;
            try
            {
                if(_leaseHeld && (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running)
                {
                    using(var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                    {
                        context.CommandTimeout = 300;
                        using(var dataManagementRepository = new DataManagementRepository(context))
                        {
                            dataManagementRepository.GroomSessionAutoReconnects();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                if(retry < _defaultRetryCount)
                {
                    retry++;
                    retryFlag = true;
                    _schedulingTokens[DataManagementTask.GroomSessionAutoReconnectsExecution] = MonitorScheduler.Instance.Schedule(GroomSessionAutoReconnects, retry, _defaultRetrySpan);
                }
            }
            if(Running && !retryFlag)
            {
                // With defaults, 1 day, the start hour and 160 minutes are passed.
                var nextSchedule = DataManagementRepository.GetNextScheduleDays(_defaultRunningTimeSpan[DataManagementTask.GroomSessionAutoReconnectsExecution].Days, _defaultRunningTimeOfDay, _defaultStartupDelayTimeSpans[DataManagementTask.GroomSessionAutoReconnectsExecution]);
                _schedulingTokens[DataManagementTask.GroomSessionAutoReconnectsExecution] = MonitorScheduler.Instance.Schedule(GroomSessionAutoReconnects, null, nextSchedule);
            }
        }
        #endregion

        #region Private helper methods
        /// <summary>
        /// Copies retention days from the configuration into _defaultGroomingTimeSpans for each
        /// task in the retention map; for example, 21 becomes FromDays(21). Tasks outside the map
        /// keep their current value, and each assignment is logged.
        /// </summary>
        private void SetGroomingDefaultRetention(IMonitorSystemConfiguration configuration)
        {
            foreach(var task in RetentionTasks.Keys)
            {
                var retentionTime = RetentionTasks[task].Invoke(configuration);
                _defaultGroomingTimeSpans[task] = TimeSpan.FromDays(retentionTime);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Default retention time (days) for '{0}' set to {1}", task.ToString(), retentionTime);
            }
        }

        /// <summary>
        /// Copies day frequencies into _defaultRunningTimeSpan as whole days; a configured 3 stores
        /// FromDays(3), which day-based jobs read back as 3 through TimeSpan.Days. The variable
        /// named retentionTime holds the frequency here.
        /// </summary>
        private void SetGroomingDefaultFrequency(IMonitorSystemConfiguration configuration)
        {
            foreach(var task in FrequencyTasks.Keys)
            {
                var retentionTime = FrequencyTasks[task].Invoke(configuration);
                _defaultRunningTimeSpan[task] = TimeSpan.FromDays(retentionTime);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Default grooming frequency (days) for '{0}' set to {1}", task.ToString(), retentionTime);
            }
        }

        /// <summary>
        /// Stores hour frequencies for the four hour-based jobs. They read TimeSpan.Hours, the 0 to
        /// 23 component, so a value is seen whole only below 24; FromHours(26).Hours is 2.
        /// </summary>
        private void SetGroomingDefaultFrequencyInHour(IMonitorSystemConfiguration configuration)
        {
            foreach (var task in FrequencyHoursTasks.Keys)
            {
                var frequencyHours = FrequencyHoursTasks[task].Invoke(configuration);
                _defaultRunningTimeSpan[task] = TimeSpan.FromHours(frequencyHours);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Default grooming frequency (hours) for '{0}' set to {1}", task.ToString(), frequencyHours);
            }
        }

        /// <summary>
        /// Stores startup delays as minutes; a configured 30 becomes FromMinutes(30). New delays
        /// affect later day-based reschedules at once and first runs only from the next
        /// StartWorker.
        /// </summary>
        private void SetGroomingStartupDelayTimeSpans(IMonitorSystemConfiguration configuration)
        {
            foreach(var task in StartupDelayTasks.Keys)
            {
                var retentionTime = StartupDelayTasks[task].Invoke(configuration);
                _defaultStartupDelayTimeSpans[task] = TimeSpan.FromMinutes(retentionTime);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Startup Delay Time (minutes) for '{0}' set to {1}", task.ToString(), retentionTime);
            }
        }

        /// <summary>
        /// Fills all four maps in one call. Indexer assignment means a repeated call overwrites the
        /// same entries without error. Whichever lazy getter runs first fills the other three maps
        /// too, so their own emptiness checks then skip the call.
        /// </summary>
        private void InitMaps()
        {
            _retentionTaskMap[DataManagementTask.GroomSessionsExecution] = (c => c.GroomSessionsRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomFailuresExecution] = (c => c.GroomFailuresRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomLoadIndexesExecution] = (c => c.GroomLoadIndexesRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomDeletedExecution] = (c => c.GroomDeletedRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomSummariesExecution] = (c => c.GroomSummariesRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomMachineHotfixLogExecution] = (c => c.GroomMachineHotfixLogRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomTaskLogExecution] = (c => c.GroomTaskLogRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomNotificationLog] = (c => c.GroomNotificationLogRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomResourceUtilization] = (c => c.GroomResourceUsageRawDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomResourceUtilizationSummaryData] = (c => c.GroomResourceUsageDayDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomProcessUtilizationData] = (c => c.GroomProcessUsageRawDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomProcessUtilizationMinuteData] = (c => c.GroomResourceUsageMinuteDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomProcessUtilizationHourData] = (c => c.GroomResourceUsageHourDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomProcessUtilizationDayData] = (c => c.GroomProcessUsageDayDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomSessionMetricsData] = (c => c.GroomSessionMetricsDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomMachineMetricData] = (c => c.GroomMachineMetricDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomMachineMetricDaySummaryData] = (c => c.GroomMachineMetricDaySummaryDataRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomApplicationFaultsExecution] = (c => c.GroomApplicationFaultsRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomApplicationErrorsExecution] = (c => c.GroomApplicationErrorsRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomApplicationProbeLog] = (c => c.GroomApplicationProbeLogsRetentionDays);
            _retentionTaskMap[DataManagementTask.GroomSessionAutoReconnectsExecution] = (c => c.GroomSessionAutoReconnectsRetentionDays);
            _frequencyTaskMap[DataManagementTask.GroomSessionsExecution] = (c => c.GroomSessionsFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomFailuresExecution] = (c => c.GroomFailuresFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomLoadIndexesExecution] = (c => c.GroomLoadIndexesFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomDeletedExecution] = (c => c.GroomDeletedFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomSummariesExecution] = (c => c.GroomSummariesFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomMachineHotfixLogExecution] = (c => c.GroomMachineHotfixLogFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomTaskLogExecution] = (c => c.GroomTaskLogFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomNotificationLog] = (c => c.GroomNotificationLogFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomResourceUtilization] = (c => c.GroomResourceUsageFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomResourceUtilizationSummaryData] = (c => c.GroomResourceUsageSummaryFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomProcessUtilizationDayData] = (c => c.GroomProcessUsageDayFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomMachineMetricData] = (c => c.GroomMachineMetricFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomMachineMetricDaySummaryData] = (c => c.GroomMachineMetricDaySummaryFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomApplicationFaultsExecution] = (c => c.GroomApplicationFaultsFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomApplicationErrorsExecution] = (c => c.GroomApplicationErrorsFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomApplicationProbeLog] = (c => c.GroomApplicationProbeLogsFrequencyDays);
            _frequencyTaskMap[DataManagementTask.GroomSessionAutoReconnectsExecution] = (c => c.GroomSessionAutoReconnectsFrequencyDays);
            _frequencyHourTaskMap[DataManagementTask.GroomProcessUtilizationData] = (c => c.GroomProcessUsageFrequencyHours);
            _frequencyHourTaskMap[DataManagementTask.GroomProcessUtilizationMinuteData] = (c => c.GroomProcessUsageMinuteFrequencyHours);
            _frequencyHourTaskMap[DataManagementTask.GroomProcessUtilizationHourData] = (c => c.GroomProcessUsageHourFrequencyHours);
            _frequencyHourTaskMap[DataManagementTask.GroomSessionMetricsData] = (c => c.GroomSessionMetricsFrequencyHours);
            _startupDelayTaskMap[DataManagementTask.GroomSessionsExecution] = (c => c.GroomSessionsStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomFailuresExecution] = (c => c.GroomFailuresStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomLoadIndexesExecution] = (c => c.GroomLoadIndexesStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomDeletedExecution] = (c => c.GroomDeletedStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomMachineHotfixLogExecution] = (c => c.GroomMachineHotfixLogDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomTaskLogExecution] = (c => c.GroomTaskLogStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomNotificationLog] = (c => c.GroomNotificationStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomResourceUtilization] = (c => c.GroomResourceUsageStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomResourceUtilizationSummaryData] = (c => c.GroomResourceUsageSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomProcessUtilizationData] = (c => c.GroomProcessUsageStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomProcessUtilizationMinuteData] = (c => c.GroomProcessUsageMinuteStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomProcessUtilizationHourData] = (c => c.GroomProcessUsageHourStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomProcessUtilizationDayData] = (c => c.GroomProcessUsageDayStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomSessionMetricsData] = (c => c.GroomSessionMetricsStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomMachineMetricData] = (c => c.GroomMachineMetricStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomMachineMetricDaySummaryData] = (c => c.GroomMachineMetricDaySummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomApplicationFaultsExecution] = (c => c.GroomApplicationFaultsStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomApplicationErrorsExecution] = (c => c.GroomApplicationErrorsStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomSessionActivitySummary] = (c => c.GroomSessionActivitySummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomFailureLogSummary] = (c => c.GroomFailureLogSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomLoadIndexSummary] = (c => c.GroomLoadIndexSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomApplicationInstanceSummary] = (c => c.GroomApplicationInstanceSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomServerOSDesktopSummary] = (c => c.GroomServerOSDesktopSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomDesktopOSDesktopSummary] = (c => c.GroomDesktopOSDesktopSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomApplicationProbeLog] = (c => c.GroomApplicationProbeLogsStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomMachineSummary] = (c => c.GroomMachineSummaryStartupDelayMinutes);
            _startupDelayTaskMap[DataManagementTask.GroomSessionAutoReconnectsExecution] = (c => c.GroomSessionAutoReconnectsStartupDelayMinutes);
        }

        /// <summary>
        /// Retention map, filled through InitMaps when still empty; read only by
        /// SetGroomingDefaultRetention.
        /// </summary>
        private Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> RetentionTasks
        {
            get
            {
                if(_retentionTaskMap.Count == 0)
                {
                    InitMaps();
                }
                return _retentionTaskMap;
            }
        }

        /// <summary>
        /// Day-frequency map, filled through InitMaps when still empty; its keys exclude the four
        /// hour-based jobs.
        /// </summary>
        private Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> FrequencyTasks
        {
            get
            {
                if(_frequencyTaskMap.Count == 0)
                {
                    InitMaps();
                }
                return _frequencyTaskMap;
            }
        }

        /// <summary>
        /// Hour-frequency map, filled through InitMaps when still empty; it holds exactly the four
        /// hour-based jobs.
        /// </summary>
        private Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> FrequencyHoursTasks
        {
            get
            {
                if(_frequencyHourTaskMap.Count == 0)
                {
                    InitMaps();
                }
                return _frequencyHourTaskMap;
            }
        }
        
        /// <summary>
        /// Determines which startup delay to use for a given task.
        /// The mapping of the tasks is defined in <code>InitMaps()</code>.
        /// <para></para>
        /// A call to <code>InitMaps()</code> is invoked if this method is called prior to calling <code>InitMaps()</code>.
        /// Which in turn
        /// will initialize the mapping of the tasks.
        /// </summary>
        private Dictionary<DataManagementTask, Func<IMonitorSystemConfiguration, int>> StartupDelayTasks
        {
            get
            {
                if(_startupDelayTaskMap.Count == 0)
                {
                    InitMaps();
                }
                return _startupDelayTaskMap;
            }
        }

        /// <summary>
        /// Counts machines and returns how many slices a process-usage job should use, setting
        /// limit through the ref argument. At or below 10000 machines, limit becomes the machine
        /// count and the current numTasks is returned. Above that, limit is 10000 and numTasks is
        /// the ceiling of machines / 10000.
        /// </summary>
        private int GetNumberofTaskRequired(ref int limit)
        {
            var totalMachines = 0;
            using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
            {
                // The count is taken in its own short-lived context for the same site, separate
                // from the grooming contexts.
                totalMachines = context.Machines.Count();                
            }
            limit = totalMachines;
            // Example: 25000 machines gives 25000 / 10000 = 2 with remainder 5000, so one more
            // slice for 3 in total; exactly 20000 gives 2 with no remainder.
            if (totalMachines > 10000)
            {
                limit = 10000;       // maximum records to be fetched in a single task
                numTasks = totalMachines / limit;
                if ((totalMachines % limit) != 0)
                    numTasks++;
            }
            // The value is also left in the numTasks field for the next call.
            return numTasks;
        }
        #endregion
    }
}
