/*
 * Runs a fixed set of periodic data consolidation jobs against the monitor database, each as its
 * own self-rescheduling chain on MonitorScheduler. StartWorker registers for lease changes, sets
 * Running, and schedules the first run of every chain after a startup delay. Each callback does
 * its consolidation only while this instance holds the consolidation lease, the database is
 * configured and the worker is running, then schedules its own next run from the current interval
 * table. Configuration changes rewrite the shared static interval, delay, retry and granularity
 * tables, and StopWorker clears Running and cancels the latest token of each chain.
 */
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Reflection;
using System.Threading;
using System.Diagnostics;


namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The Consolidation worker class that starts up the consolidation tasks
    /// </summary>
    public class ConsolidationWorker : MonitorWorker
    {
        /// <summary>
        /// Maximum number of extra attempts for the load index and machine chains after a failed
        /// run. It is static, so a configuration change made through any instance applies to all
        /// instances.
        /// </summary>
        private static int _defaultRetryCount = 3;
        /// <summary>
        /// Interval between runs of each chain, read every time a callback reschedules itself, so a
        /// new value takes effect at the next reschedule rather than immediately. Defaults are 1
        /// minute for most chains, 10 and 20 minutes for resource and process usage, 1 hour for
        /// load indexes and machines, and 1 day for the two metric entries.
        /// </summary>
        private static Dictionary<DataManagementTask, TimeSpan> _defaultConsolidationTimeSpans =
            new Dictionary<DataManagementTask, TimeSpan>
            {
                {DataManagementTask.ConsolidateSessions, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateFailureLogs, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateLoadIndexes, new TimeSpan(1, 0, 0)},
                {DataManagementTask.ConsolidateMachineSessionCount, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateApplicationUsage, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateDesktopUsage, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateResourceUsage, new TimeSpan(0, 10, 0)},
                {DataManagementTask.ConsolidateProcessUsage, new TimeSpan(0, 20, 0)},
                {DataManagementTask.ConsolidateMachineMetric, new TimeSpan(1, 0, 0, 0)},
                {DataManagementTask.ConsolidateSessionMetrics, new TimeSpan(1, 0, 0, 0)},
                {DataManagementTask.ConsolidateMachines, new TimeSpan(1, 0, 0)}
            };
        /// <summary>
        /// Delay before a retry of a failed load index or machine run. It replaces the normal
        /// interval only for that retry.
        /// </summary>
        private static TimeSpan _defaultRetrySpan = new TimeSpan(0, 5, 0);

        // Add the consolidation startup delay timespan defaults for each consolidation.
        private static Dictionary<DataManagementTask, TimeSpan> _defaultStartupDelayTimeSpans =
            new Dictionary<DataManagementTask, TimeSpan>
            {
                {DataManagementTask.ConsolidateSessions, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateFailureLogs, new TimeSpan(0, 2, 0)},
                {DataManagementTask.ConsolidateLoadIndexes, new TimeSpan(0, 5, 0)},
                {DataManagementTask.ConsolidateMachineSessionCount, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateApplicationUsage, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateDesktopUsage, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateResourceUsage, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateProcessUsage, new TimeSpan(0, 1, 0)},
                {DataManagementTask.ConsolidateMachineMetric, new TimeSpan(0, 3, 0)},
                {DataManagementTask.ConsolidateSessionMetrics, new TimeSpan(0, 1, 0)}
            };

        /// <summary>
        /// Granularity passed to the process usage consolidation on every run. It defaults to the
        /// second flag only, and the whole entry is replaced when configuration changes.
        /// </summary>
        private static Dictionary<DataManagementTask, GranularitySettings> _defaultGranularitySettings =
            new Dictionary<DataManagementTask, GranularitySettings>()
            {
                {
                    DataManagementTask.ConsolidateProcessUsage,
                    new GranularitySettings(false, true, false)
                }
            };

        /// <summary>
        /// Per-instance copy of the consolidation lease flag. Callbacks read it on each run, so
        /// losing the lease stops the work but not the scheduling chains.
        /// </summary>
        private bool _leaseHeld = false;

        /// <summary>
        /// Latest scheduler token for each chain. Every reschedule overwrites the entry, so
        /// StopWorker can cancel whichever run is currently pending.
        /// </summary>
        private Dictionary<DataManagementTask, int> _schedulingTokens =
            new Dictionary<DataManagementTask, int>();

        public ConsolidationWorker()
        {
        }

        /// <summary>
        /// Keeps the virtual site context in the base class. The callbacks pass it to
        /// DatabaseContext.DatabaseContextCreator and, in virtual-site mode, check its connection
        /// string.
        /// </summary>
        public ConsolidationWorker(MonitorVirtualSiteContextBase virtualSiteContext)
            : base(virtualSiteContext)
        { } 

        /// <summary>
        /// Applies the consolidation settings from the new configuration
        /// </summary>
        /// <param name="newConfig"></param>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            // A null configuration leaves all current tables and retry values unchanged.
            if (newConfig != null)
            {
                // The startup delays set next are read only inside StartWorker, so they affect the
                // first runs of a later start, not chains that are already running.
                SetConsolidationDefaultTimeSpans(newConfig);
                SetConsolidationStartupDelayTimeSpans(newConfig);
                SetConsolidationGranularitySettings(newConfig);
                // Converts the configured minutes to a TimeSpan. For example, a value of 5 gives
                // the same five-minute retry delay as the default.
                _defaultRetrySpan = TimeSpan.FromMinutes(newConfig.ConsolidationRetryMinutes);

                //Number of retries in case of consolidation failure
                _defaultRetryCount = newConfig.DatabaseWorkerRetryCount;
            }
        }

        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            if (newLease != null)
            {
                // A null lease state keeps the previous flag.
                _leaseHeld = newLease.ConsolidationLease;
            }
        }

        public override string Name
        {
            get { return "ConsolidationWorker"; }
        }

        public override bool Running { get; protected set; }

        /// <summary>
        /// Callback registered with the lease state manager in StartWorker. It only flips the flag
        /// that each consolidation callback checks before doing work.
        /// </summary>
        public void LeaseChanged(ISiteServicesLeaseState newState)
        {
            _leaseHeld = newState.ConsolidationLease;
        }

        public override void StartWorker()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting the consolidation service");

            // With a virtual site context, the lease comes from that site's manager; otherwise it
            // comes from the process-wide singleton. In both cases the current lease value
            // returned by registration becomes the initial flag.
            if(_virtualSiteContext != null)
            {
                _leaseHeld = _virtualSiteContext.SiteServicesLeaseStateManager.RegisterListener(LeaseChanged).ConsolidationLease;
            }
            else
            {
                _leaseHeld = SiteServicesLeaseStateManager.Instance.RegisterListener(LeaseChanged).ConsolidationLease;
            }

            // A second StartWorker call while running schedules nothing new, so each chain has at
            // most one pending run from startup.
            if (!Running)
            {
                // Running is set before any chain is scheduled. Each callback checks Running
                // before rescheduling, so a callback with a zero startup delay still sees it true.
                Running = true;

                // Session activity record consolidation schedule
                _schedulingTokens[DataManagementTask.ConsolidateSessions] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateSessionData,
                        null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateSessions]);

                // Load index record consolidation schedule
                // Startup delay given to allow indicators to calculate

                _schedulingTokens[DataManagementTask.ConsolidateLoadIndexes] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateLoadIndexData,
                        null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateLoadIndexes]);

                // Brokering/Connection failure record consolidation schedule
                _schedulingTokens[DataManagementTask.ConsolidateFailureLogs] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateFailureLogData,
                        null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateFailureLogs]);

                _schedulingTokens[DataManagementTask.ConsolidateMachineSessionCount] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateMachineSessionCount,
                        null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateMachineSessionCount]);

                _schedulingTokens[DataManagementTask.ConsolidateApplicationUsage] =
                MonitorScheduler.Instance.Schedule(
                    ConsolidateApplicationData,
                    null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateApplicationUsage]);

                _schedulingTokens[DataManagementTask.ConsolidateDesktopUsage] =
                   MonitorScheduler.Instance.Schedule(
                       ConsolidateDesktopUsageData,
                       null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateDesktopUsage]);

                _schedulingTokens[DataManagementTask.ConsolidateResourceUsage] =
                   MonitorScheduler.Instance.Schedule(
                       ConsolidateResourceUsageData,
                       null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateResourceUsage]);

                // Process usage reads its granularity from the shared table on every run, not at
                // scheduling time.
                _schedulingTokens[DataManagementTask.ConsolidateProcessUsage] =
                  MonitorScheduler.Instance.Schedule(
                      ConsolidateProcessUsageData,
                      null, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateProcessUsage]);

                //Delay given to allow underlying consolidation jobs to run first
                _schedulingTokens[DataManagementTask.ConsolidateMachineMetric] =
                   MonitorScheduler.Instance.Schedule(
                       ConsolidateMachineMetric,
                       true, _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateMachineMetric]);


                // Machines have no startup delay entry. Instead, the first run is aligned to the
                // start of an hour one interval away. For example, at 10:07:42 with a 1-hour
                // interval, the target is 11:07:42, which truncates to 11:00:01, a delay of 52
                // minutes 19 seconds.
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachines]);
                DateTime firstRunSchedule =
                    new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day,
                        scheduledUtcTime.Hour, 0, 1);

                // The delay is the target minus a fresh UtcNow. Subtracting DateTime values
                // compares ticks and ignores the Unspecified kind of the constructed value.
                _schedulingTokens[DataManagementTask.ConsolidateMachines] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateMachineData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        public override void StopWorker()
        {
            // Running is cleared before cancelling. A callback already executing then skips its
            // own reschedule instead of creating a token that this loop would miss.
            Running = false;

            // Only the latest token per chain is stored, so this cancels the pending run of each
            // chain that was started.
            foreach (var token in _schedulingTokens.Values)
            {
                MonitorScheduler.Instance.Cancel(token);
            }
        }

        /// <summary>
        /// Static lookup of the current interval for a task, reflecting any configuration change
        /// already applied. A task with no entry in the table returns TimeSpan.Zero rather than
        /// throwing, while ConsolidateSessionMetrics returns its 1-day default.
        /// </summary>
        public static TimeSpan GetConsolidationTaskInterval(DataManagementTask consolidationTask)
        {
            TimeSpan consolidationTimespan;
            if (_defaultConsolidationTimeSpans.TryGetValue(consolidationTask, out consolidationTimespan))
            {
                return consolidationTimespan;
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Runs the consolidation for brokering/connection failure data
        /// </summary>
        /// <param name="state"></param>
        private void ConsolidateFailureLogData(Object state)
        {
            // Failures are caught here so that the reschedule below still runs and one bad run
            // does not end the chain.
            try
            {
                // Without the lease, the run does nothing but still reschedules, so the chain
                // keeps polling until the lease is gained.
                if (_leaseHeld)
                {
                    // The database check depends on the mode. When VirtualSiteManager is
                    // initialized, the site context must have a connection string; otherwise the
                    // global DatabaseContext must be configured. Running is rechecked in case
                    // StopWorker ran after this callback was dispatched.
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        // The repository is disposed at the end of each run, so no database
                        // objects are kept between runs.
                        using (var dataManagementRepository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                        {
                            dataManagementRepository.ConsolidateFailureData();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the method name and exception text are logged. This chain has no retry and
                // simply waits for its next interval.
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }
            // Reschedules whether the run worked, failed or was skipped.
            if (Running)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateFailureLogs]);
                // The target is truncated to second 1 of its minute. For example, at 10:07:42 with
                // a 1-minute interval, the target is 10:08:42, giving 10:08:01 and a delay of 19
                // seconds. Runs stay on minute boundaries, and the real gap ranges from just over
                // the interval minus 59 seconds to the interval plus 1 second. If the interval
                // were zero, the target would fall before now and the delay would be negative.
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateFailureLogs] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateFailureLogData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Runs the consolidation for load index data
        /// </summary>
        /// <param name="state"></param>
        private void ConsolidateLoadIndexData(Object state)
        {
            bool retry = false;
            // State carries the retry count. It is null for normal runs and a boxed int only for
            // runs scheduled by the retry branch below.
            var retryCounter = state == null ? 0 : (int)state;

            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (var dataManagementRepository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                        {
                            dataManagementRepository.ConsolidateLoadIndexData();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());

                // Example with the default count of 3: failures at counts 0, 1 and 2 schedule
                // retries 1, 2 and 3, each after the retry span. A fourth failure at count 3 falls
                // through to the normal hourly schedule with null state, so the count starts again
                // from 0.
                if (retryCounter < _defaultRetryCount)
                {
                    retryCounter++;
                    //Retries Specified number of Times. In next schedule, delay will be specified time interval
                    retry = true;
                    // A retry replaces the chain's token. The retry flag below then stops a
                    // second, regular run from also being scheduled and overwriting it.
                    _schedulingTokens[DataManagementTask.ConsolidateLoadIndexes] = MonitorScheduler.Instance.Schedule(ConsolidateLoadIndexData, retryCounter,
                                                    _defaultRetrySpan);
                }
            }

            //If still running
            if (Running && !retry)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateLoadIndexes]);
                // Hourly alignment to minute 0, second 1 of the target hour. With the default
                // 1-hour interval, each run lands just after the start of the next hour. A
                // successful retry also returns here and snaps back onto that hourly grid.
                DateTime firstRunSchedule =
                    new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day,
                        scheduledUtcTime.Hour, 0, 1);

                _schedulingTokens[DataManagementTask.ConsolidateLoadIndexes] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateLoadIndexData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Application usage chain, with the same lease and database gate and minute-aligned
        /// reschedule as the session chain, and no retry.
        /// </summary>
        private void ConsolidateApplicationData(Object state)
        {
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (var dataManagementRepository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                        {
                            dataManagementRepository.ConsolidateApplicationData();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }
            if (Running)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateApplicationUsage]);
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateApplicationUsage] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateApplicationData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Desktop usage chain. Its interval comes from the same configuration value as application
        /// usage, so by default both run each minute.
        /// </summary>
        private void ConsolidateDesktopUsageData(Object state)
        {
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (var dataManagementRepository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                        {
                            dataManagementRepository.ConsolidateDesktopUsageData();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }
            if (Running)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateDesktopUsage]);
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateDesktopUsage] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateDesktopUsageData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }


        /// <summary>
        /// Resource usage chain, default every 10 minutes after a 1-minute startup delay.
        /// </summary>
        private void ConsolidateResourceUsageData(Object state)
        {
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        // Here the database context is created in its own using block and disposed
                        // after the repository, the inner block, is disposed.
                        using (DatabaseContext databaseContext = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            using (var dataManagementRepository = new DataManagementRepository(databaseContext))
                            {
                                dataManagementRepository.ConsolidateResourceUsageData();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }

            if (Running)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateResourceUsage]);
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateResourceUsage] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateResourceUsageData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Process usage chain, default every 20 minutes. It is the only chain that passes
        /// granularity settings to the repository.
        /// </summary>
        private void ConsolidateProcessUsageData(Object state)
        {
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (DatabaseContext databaseContext = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            using (var dataManagementRepository = new DataManagementRepository(databaseContext))
                            {
                                // Reads the current table entry on each run, so a granularity
                                // change applies from the next run onward.
                                dataManagementRepository.ConsolidateProcessUsageData(_defaultGranularitySettings[DataManagementTask.ConsolidateProcessUsage]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }

            if (Running)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateProcessUsage]);
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateProcessUsage] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateProcessUsageData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }


        /// <summary>
        /// Runs the consolidation for session data
        /// </summary>
        /// <param name="state"></param>
        private void ConsolidateSessionData(Object state)
        {
            // Session activity chain, default every minute after a 1-minute startup delay.
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (var dataManagementRepository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                        {
                            dataManagementRepository.ConsolidateSessionData();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }
            if (Running)
            { 
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateSessions]);
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateSessions] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateSessionData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Machine session count chain, using the same minute-aligned rescheduling with no retry.
        /// </summary>
        private void ConsolidateMachineSessionCount(Object state)
        {
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (var dataManagementRepository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                        {
                            dataManagementRepository.ConsolidateMachineSessionCount();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }
            if (Running)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachineSessionCount]);
                DateTime firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1);
                _schedulingTokens[DataManagementTask.ConsolidateMachineSessionCount] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateMachineSessionCount,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Consolidating machine metrics once per day
        /// </summary>
        /// <param name="isFirstCall"></param>
        private void ConsolidateMachineMetric(Object isFirstCall)
        {
            // The parameter is the first-call flag rather than a retry count. It is true only for
            // the run scheduled by StartWorker.
            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (DatabaseContext databaseContext = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            using (var dataManagementRepository = new DataManagementRepository(databaseContext))
                            {
                                dataManagementRepository.ConsolidateMachineMetric();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
            }

            if (Running)
            {
                //First Run: one time per day: time is UTC agnostic preferred
                //Next Run: one time per day UTC time
                TimeSpan firstRunSchedule;
                // A null state is treated as not first.
                if (isFirstCall != null && (bool)isFirstCall)
                {
                    //Schedule at next midnight UTC + 15 minutes
                    firstRunSchedule = DateTime.UtcNow.Date.AddDays(1).AddMinutes(15) - DateTime.UtcNow;
                }
                else
                {
                    // Later runs add the interval, 1 day by default, and truncate to second 1 of
                    // the minute. A run at 00:15:03 therefore schedules 00:15:01 the next day,
                    // keeping the daily time near 00:15.
                    var scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachineMetric]);
                    firstRunSchedule = new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day, scheduledUtcTime.Hour, scheduledUtcTime.Minute, 1) - DateTime.UtcNow;
                }

                // Always rescheduled with false, so only the run from StartWorker uses the
                // midnight alignment.
                _schedulingTokens[DataManagementTask.ConsolidateMachineMetric] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateMachineMetric,
                        false, firstRunSchedule);
            }
        }

        /// <summary>
        /// Hourly machine chain, retried up to the configured count after a failure, exactly as in
        /// the load index chain.
        /// </summary>
        private void ConsolidateMachineData(Object state)
        {
            bool retry = false;
            // A null state means a regular run with a count of 0; a non-null state is the boxed
            // count from a retry.
            var retryCounter = state == null ? 0 : (int)state;

            try
            {
                if (_leaseHeld)
                {
                    if (((VirtualSiteManager.Initialized && _virtualSiteContext.IsConnectionStringConfigured) || (!VirtualSiteManager.Initialized && DatabaseContext.IsConfigured)) && Running)
                    {
                        using (DatabaseContext databaseContext = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            using (var dataManagementRepository = new DataManagementRepository(databaseContext))
                            {
                                dataManagementRepository.ConsolidateMachineData();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());

                // While the count is below the limit, it is incremented and a retry is scheduled
                // after the retry span. Once the limit is reached, the chain falls back to the
                // regular hourly schedule.
                if (retryCounter < _defaultRetryCount)
                {
                    retryCounter++;
                    //Retries Specified number of Times. In next schedule, delay will be specified time interval
                    retry = true;
                    _schedulingTokens[DataManagementTask.ConsolidateMachines] = MonitorScheduler.Instance.Schedule(ConsolidateMachineData, retryCounter,
                                                    _defaultRetrySpan);
                }
            }

            //If still running
            if (Running && !retry)
            {
                //Next run if required
                DateTime scheduledUtcTime = DateTime.UtcNow.Add(_defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachines]);
                DateTime firstRunSchedule =
                    new DateTime(scheduledUtcTime.Year, scheduledUtcTime.Month, scheduledUtcTime.Day,
                        scheduledUtcTime.Hour, 0, 1);

                // The regular run is scheduled with null state, so the retry count restarts from 0
                // on each hourly cycle.
                _schedulingTokens[DataManagementTask.ConsolidateMachines] =
                    MonitorScheduler.Instance.Schedule(
                        ConsolidateMachineData,
                        null, firstRunSchedule - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Overwrites every chain's interval in the shared static table and logs the configured
        /// value. Minute, hour and day units follow each configuration property, and a zero value
        /// leads to the negative delay described for the callbacks.
        /// </summary>
        private static void SetConsolidationDefaultTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateSessions] =
                TimeSpan.FromMinutes(configuration.ConsolidateSessionActivityFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Sessions Default Time (minutes) set to {0}", configuration.ConsolidateSessionActivityFrequencyMinutes);

            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateFailureLogs] =
                TimeSpan.FromMinutes(configuration.ConsolidateFailureLogsFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Failure Logs Default Time (minutes) set to {0}", configuration.ConsolidateFailureLogsFrequencyMinutes);

            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateLoadIndexes] =
                TimeSpan.FromHours(configuration.ConsolidateLoadIndexesFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Load Indexes Default Time (hours) set to {0}", configuration.ConsolidateLoadIndexesFrequencyHours);

            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachineSessionCount] =
                TimeSpan.FromMinutes(configuration.ConsolidateMachineSessionCountFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Machine Session Count Default Time (minutes) set to {0}", configuration.ConsolidateMachineSessionCountFrequencyMinutes);

            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateApplicationUsage] =
                TimeSpan.FromMinutes(configuration.ConsolidateApplicationActivityFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Application Usage Default Time (minutes) set to {0}", configuration.ConsolidateApplicationActivityFrequencyMinutes);

            // Desktop usage takes the application activity frequency value, the same one used for
            // application usage just above.
            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateDesktopUsage] =
                 TimeSpan.FromMinutes(configuration.ConsolidateApplicationActivityFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Desktop Usage Default Time (minutes) set to {0}", configuration.ConsolidateApplicationActivityFrequencyMinutes);

            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateResourceUsage] =
                 TimeSpan.FromMinutes(configuration.ConsolidateResourceUsageActivityFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Resource Usage Default Time (minutes) set to {0}", configuration.ConsolidateResourceUsageActivityFrequencyMinutes);

            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateProcessUsage] =
                 TimeSpan.FromMinutes(configuration.ConsolidateProcessUsageActivityFrequencyMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Process Usage Default Time (minutes) set to {0}", configuration.ConsolidateProcessUsageActivityFrequencyMinutes);

            // Measured in days, so a value of 1 reproduces the daily default. The first daily run
            // after a start is still aligned by the first-call branch, not by this value.
            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachineMetric] =
                TimeSpan.FromDays(configuration.ConsolidateMachineMetricFrequencyDays);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Machine Metrics Default Time (days) set to {0}", configuration.ConsolidateMachineMetricFrequencyDays);

            // Sets both the first-run alignment in StartWorker and the regular hourly reschedule
            // of the machine chain.
            _defaultConsolidationTimeSpans[DataManagementTask.ConsolidateMachines] =
                TimeSpan.FromHours(configuration.ConsolidateMachinesFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Machines Default Time (hours) set to {0}", configuration.ConsolidateMachinesFrequencyHours);
        }

        /// <summary>
        /// Updates the startup delays read only in StartWorker. Machines have no entry here because
        /// their first run is hour-aligned instead.
        /// </summary>
        private static void SetConsolidationStartupDelayTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateSessions] =
                TimeSpan.FromMinutes(configuration.ConsolidateSessionStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Session Activity Startup Delay Time (minutes) set to {0}", configuration.ConsolidateSessionStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateFailureLogs] =
                TimeSpan.FromMinutes(configuration.ConsolidateFailureLogsStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Failure Logs Startup Delay Time (minutes) set to {0}", configuration.ConsolidateFailureLogsStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateLoadIndexes] =
                TimeSpan.FromMinutes(configuration.ConsolidateLoadIndexesStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Sessions Startup Delay Time (minutes) set to {0}", configuration.ConsolidateLoadIndexesStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateMachineSessionCount] =
                TimeSpan.FromMinutes(configuration.ConsolidateMachineSessionCountStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Machine Session Count Startup Delay Time (minutes) set to {0}", configuration.ConsolidateMachineSessionCountStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateApplicationUsage] =
                TimeSpan.FromMinutes(configuration.ConsolidateApplicationStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Application Usage Startup Delay Time (minutes) set to {0}", configuration.ConsolidateApplicationStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateDesktopUsage] =
               TimeSpan.FromMinutes(configuration.ConsolidateDesktopUsageStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Desktop Usage Startup Delay Time (minutes) set to {0}", configuration.ConsolidateDesktopUsageStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateResourceUsage] =
               TimeSpan.FromMinutes(configuration.ConsolidateResourceUsageStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Resource Usage Startup Delay Time (minutes) set to {0}", configuration.ConsolidateResourceUsageStartupDelayMinutes);

            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateProcessUsage] =
               TimeSpan.FromMinutes(configuration.ConsolidateProcessUsageStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Process Usage Startup Delay Time (minutes) set to {0}", configuration.ConsolidateProcessUsageStartupDelayMinutes);

            // The machine metric delay sets when the first run happens, before that run realigns
            // the chain to 15 minutes past midnight UTC.
            _defaultStartupDelayTimeSpans[DataManagementTask.ConsolidateMachineMetric] =
                TimeSpan.FromMinutes(configuration.ConsolidateMachineMetricStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Consolidation Machine Metric Startup Delay Time (minutes) set to {0}", configuration.ConsolidateMachineMetricStartupDelayMinutes);
        }

        /// <summary>
        /// Replaces the process usage granularity with the three configured flags, minute, hour and
        /// day level. Because the table is static, this affects every instance.
        /// </summary>
        private void SetConsolidationGranularitySettings(IMonitorSystemConfiguration configuration)
        {
            // Assignment through the indexer adds or replaces the entry, so repeated configuration
            // changes never fail on a duplicate key.
            _defaultGranularitySettings[DataManagementTask.ConsolidateProcessUsage] = new GranularitySettings(configuration.EnableMinLevelGranularityProcessUtilization,
                configuration.EnableHourLevelGranularityProcessUtilization, configuration.EnableDayLevelGranularityProcessUtilization);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                "Setting Process Data Consolidation Granularity Setting MinLevel: {0} Hour Level:{1} Day Level:{2}",
                configuration.EnableMinLevelGranularityProcessUtilization,
                configuration.EnableHourLevelGranularityProcessUtilization, 
                configuration.EnableDayLevelGranularityProcessUtilization);
            
        }
    }
}
