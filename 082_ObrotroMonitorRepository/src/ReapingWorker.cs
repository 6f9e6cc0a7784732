/*
 * Runs seven periodic database clean-up jobs, each a DataManagementRepository reap call, on
 * MonitorScheduler timers. StartWorker queues every job after its own startup delay. Each job then
 * queues itself again, either after the retry span when it fails or for the UTC midnight that
 * GetNextDay derives from its frequency, for as long as Running stays true. Every job does its
 * delete only while _leaseHeld, set by the lease callbacks, is true and the database is
 * configured. Configuration updates rewrite the frequency, startup-delay, retry-span and
 * retry-count fields that later scheduling reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// This class is responsible to delete stale data that does not have an active foreign key dependency required by Monitor
    /// data that has been recorded in the Monitor database
    /// </summary>
    public class ReapingWorker : MonitorWorker
    {
        /// <summary>
        /// Starts false, so no job deletes anything until a lease callback reports ResolutionLease
        /// true. Jobs that run while it is false still queue their next daily run.
        /// </summary>
        private bool _leaseHeld = false;

        #region reaper specific fields
        /// <summary>
        /// Number of retries after a failed run, not counting the first try. With 3, a job can run
        /// up to four times in a row before it falls back to its daily schedule;
        /// DatabaseWorkerRetryCount replaces this value on a config change.
        /// </summary>
        private int _defaultRetryCount = 3;

        /// <summary>
        /// Frequency of each job, read by GetNextDay every time a job reschedules itself. A config
        /// change therefore takes effect at each job's next reschedule without restarting the
        /// worker.
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultReapingTimeSpans =
            new Dictionary<DataManagementTask, TimeSpan>
            {
                {DataManagementTask.ReapSessions, TimeSpan.FromHours(24)},
                {DataManagementTask.ReapCatalogData, TimeSpan.FromHours(24)},
                {DataManagementTask.ReapHypervisorData, TimeSpan.FromHours(24)},
                {DataManagementTask.ReapDesktopGroupData, TimeSpan.FromHours(24)},
                {DataManagementTask.ReapMachineData, TimeSpan.FromHours(24)},
                {DataManagementTask.ReapApplicationData, TimeSpan.FromHours(24)},
                {DataManagementTask.ReapProbeEndpointData, TimeSpan.FromHours(24)}
            };

        /// <summary>
        /// Wait before a retry after a failed run; replaced by ReapRetryHours on a config change.
        /// </summary>
        private TimeSpan _defaultRetrySpan = TimeSpan.FromHours(1);

        /// <summary>
        /// locking a record for deletion and deleing the child records can take time and cause some blocking
        /// therefore each of the delete queries will have a staggered start delay
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultStartupDelayTimeSpans =
            new Dictionary<DataManagementTask, TimeSpan>
            {
                {DataManagementTask.ReapSessions, TimeSpan.FromMinutes(30)},
                {DataManagementTask.ReapCatalogData, TimeSpan.FromMinutes(31)},
                {DataManagementTask.ReapHypervisorData, TimeSpan.FromMinutes(32)},
                {DataManagementTask.ReapDesktopGroupData, TimeSpan.FromMinutes(33)},
                {DataManagementTask.ReapMachineData, TimeSpan.FromMinutes(34)},
                {DataManagementTask.ReapApplicationData, TimeSpan.FromMinutes(35)},
                {DataManagementTask.ReapProbeEndpointData, TimeSpan.FromMinutes(57)}
            };
        #endregion
        /// <summary>
        /// Holds the most recent scheduler token for each job. Every Schedule call overwrites its
        /// entry, so StopWorker cancels each job's pending run. Entries exist only after
        /// StartWorker has run.
        /// </summary>
        private Dictionary<DataManagementTask, int> _schedulingTokens = new Dictionary<DataManagementTask, int>(); 

        public ReapingWorker()
        {
        }

        public ReapingWorker(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext)
        {
        }

        public override string Name { get { return "ReapingWorker"; } }

        /// <summary>
        /// A null configuration leaves every setting unchanged. Startup delays matter only to a
        /// later StartWorker, which reads them once. Frequencies, retry span and retry count are
        /// read again during each run, so they reach already scheduled jobs the next time those
        /// jobs run.
        /// </summary>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            if (newConfig != null)
            {
                SetReapingDefaultTimeSpans(newConfig);

                SetReapingStartupDelayTimeSpans(newConfig);

                // Read when a job fails, so a retry that is already queued keeps its old wait.
                _defaultRetrySpan = TimeSpan.FromHours(newConfig.ReapRetryHours);
                // A value of 0 disables retries: a failed run goes straight back to the daily
                // schedule.
                _defaultRetryCount = newConfig.DatabaseWorkerRetryCount;
            }
        }

        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            // A null update leaves the flag as it was. The flag is checked at the start of each
            // job run, so losing the lease stops the deletes but not the scheduling.
            if (newLease != null) _leaseHeld = newLease.ResolutionLease;
        }

        #region overridden methods
        /// <summary>
        /// True from StartWorker until StopWorker. Every job checks it to decide whether to reap,
        /// except ReapCatalogData, which accepts it as an alternative to the configuration check.
        /// Every job also checks it to decide whether to queue its next daily run.
        /// </summary>
        public override bool Running { get; protected set; }

        /// <summary>
        /// Public entry point that sets the same flag as SiteServicesChangeListener directly from
        /// the new state.
        /// </summary>
        public void LeaseChanged(ISiteServicesLeaseState newState)
        {
            _leaseHeld = newState.ResolutionLease;
        }

        public override void StartWorker()
        {
            // The message is logged even when the worker is already running.
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting the reaping service.");

            // A second call while Running is true only logs, so the jobs are not scheduled twice.
            if (!Running)
            {
                // Set before any task is queued, so a task with a zero startup delay sees it true.
                Running = true;
                // Each job's first run gets a null state, which the job reads as attempt 0, and
                // waits its own startup delay. The default delays are 30 to 35 minutes one minute
                // apart, and 57 for probe endpoints, unless configuration has replaced them.
                _schedulingTokens[DataManagementTask.ReapSessions] = MonitorScheduler.Instance.Schedule(ReapSessionData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapSessions]);
                _schedulingTokens[DataManagementTask.ReapMachineData] = MonitorScheduler.Instance.Schedule(ReapMachineData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapMachineData]);
                _schedulingTokens[DataManagementTask.ReapCatalogData] = MonitorScheduler.Instance.Schedule(ReapCatalogData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapCatalogData]);
                _schedulingTokens[DataManagementTask.ReapDesktopGroupData] = MonitorScheduler.Instance.Schedule(ReapDesktopGroupData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapDesktopGroupData]);
                _schedulingTokens[DataManagementTask.ReapHypervisorData] = MonitorScheduler.Instance.Schedule(ReapHypervisorData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapHypervisorData]);
                _schedulingTokens[DataManagementTask.ReapApplicationData] = MonitorScheduler.Instance.Schedule(ReapApplicationData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapApplicationData]);
                _schedulingTokens[DataManagementTask.ReapProbeEndpointData] = MonitorScheduler.Instance.Schedule(ReapProbeEndpointData, null, _defaultStartupDelayTimeSpans[DataManagementTask.ReapProbeEndpointData]);
            }
        }

        public override void StopWorker()
        {
            // Cleared before cancelling, so a job that is already executing sees false and does
            // not queue its next daily run.
            Running = false;
            // Cancels only the tokens currently stored. The dictionary keeps its entries, and a
            // later StartWorker overwrites them.
            foreach (var token in _schedulingTokens.Values)
            {
                MonitorScheduler.Instance.Cancel(token);
            }
        }
        #endregion

        /// <summary>
        /// Shows the pattern all seven jobs follow. The state carries the retry attempt and the
        /// reap call runs inside a try. A failure logs and may queue a retry; otherwise the next
        /// daily run is queued.
        /// </summary>
        private void ReapCatalogData(object state)
        {
            bool isRescheduled = false;
            // The scheduler hands back the boxed attempt number that was given to Schedule. Null
            // marks a normal run and counts as attempt 0.
            int attempt = state != null ? (int)state : 0;

            try
            {         
                // Which check applies depends on VirtualSiteManager.Initialized: when true it uses
                // this site's connection string, otherwise the global DatabaseContext setting, and
                // it also requires VirtualSiteManager.InUse. This job reaps when the lease is held
                // and either this check passes or Running is true.
                var isMonitorEnabledDefaultNaturalCheck =
                     (VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) &&
                            VirtualSiteManager.InUse;

                /*Adding the concept of a lease to make this functionality common when it is
                * running in site services and when it is running in ampplatform via the tasbased
                */
                if ((_leaseHeld && isMonitorEnabledDefaultNaturalCheck) || (_leaseHeld && Running))
                {
                    // A fresh context and repository are created for each run, and the using block
                    // disposes the repository once the reap finishes.
                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        repository.ReapCatalogData();
                    }
                }
            }
            catch (Exception e)
            {
                // GetCurrentMethod puts the running method's name in the log, so one message
                // format serves every job.
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                // Trace with a retry count of 3: failures at attempts 0, 1 and 2 queue retries
                // numbered 1, 2 and 3 after the retry span. A failure at attempt 3 falls through
                // to the daily schedule.
                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    // Skips the daily reschedule below; the retry run queues the daily run itself
                    // when it finishes. The retry is queued whether or not Running is still true.
                    isRescheduled = true;
                    _schedulingTokens[DataManagementTask.ReapCatalogData] = MonitorScheduler.Instance.Schedule(ReapCatalogData, attempt, _defaultRetrySpan);
                }
            }

            // Reached after a success, after retries run out, and also when the lease or
            // configuration check skipped the work, so the job keeps waking each day.
            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapCatalogData);
                // The delay is the gap from now to the midnight that GetNextDay returns, so daily
                // runs fall at 00:00 UTC rather than at the startup offset.
                _schedulingTokens[DataManagementTask.ReapCatalogData] = MonitorScheduler.Instance.Schedule(ReapCatalogData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Same flow as ReapCatalogData, but it reaps only when the lease is held, the database is
        /// configured and Running is true, all three together.
        /// </summary>
        private void ReapDesktopGroupData(object state)
        {
            bool isRescheduled = false;
            // The attempt number comes back through the scheduler state; null counts as 0.
            int attempt = state != null ? (int)state : 0;

            try
            {    
                if (_leaseHeld && ((VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running))
                {             
                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        repository.ReapDesktopGroupData();
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    isRescheduled = true;
                    // Overwrites the stored token so that StopWorker cancels the pending retry
                    // instead of the finished run.
                    _schedulingTokens[DataManagementTask.ReapDesktopGroupData] = MonitorScheduler.Instance.Schedule(ReapDesktopGroupData, attempt, _defaultRetrySpan);
                }
            }

            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapDesktopGroupData);
                // Queued for the next UTC midnight chosen from the ReapDesktopGroupData frequency.
                _schedulingTokens[DataManagementTask.ReapDesktopGroupData] = MonitorScheduler.Instance.Schedule(ReapDesktopGroupData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Hypervisor clean-up, with the same lease, configuration and Running gate as
        /// ReapDesktopGroupData and the same retry and daily reschedule.
        /// </summary>
        private void ReapHypervisorData(object state)
        {
            bool isRescheduled = false;
            int attempt = state != null ? (int)state : 0;

            try
            {   
                // Checked on every run, including retries, so a retry that fires after the lease
                // is lost does nothing and then goes back to the daily schedule.
                if (_leaseHeld && ((VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running))
                {                 
                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        repository.ReapHypervisorData();
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    isRescheduled = true;
                    // The retry carries the increased attempt number as its state, which the next
                    // run reads back.
                    _schedulingTokens[DataManagementTask.ReapHypervisorData] = MonitorScheduler.Instance.Schedule(ReapHypervisorData, attempt, _defaultRetrySpan);
                }
            }

            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapHypervisorData);
                _schedulingTokens[DataManagementTask.ReapHypervisorData] = MonitorScheduler.Instance.Schedule(ReapHypervisorData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Machine clean-up, following the same gate, retry and reschedule flow as the other jobs.
        /// </summary>
        private void ReapMachineData(object state)
        {
            bool isRescheduled = false;
            int attempt = state != null ? (int)state : 0;

            try
            {
     
                // Running is part of the gate, so a run that was already queued before StopWorker
                // skips the delete.
                if (_leaseHeld && ((VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running))
                {

                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        repository.ReapMachineData();
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    isRescheduled = true;
                    // The token is stored under ReapMachineData so that StopWorker can cancel this
                    // retry.
                    _schedulingTokens[DataManagementTask.ReapMachineData] = MonitorScheduler.Instance.Schedule(ReapMachineData, attempt, _defaultRetrySpan);
                }
            }

            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapMachineData);
                // The wait until the next midnight is recomputed on every run, so a changed
                // frequency applies from here on.
                _schedulingTokens[DataManagementTask.ReapMachineData] = MonitorScheduler.Instance.Schedule(ReapMachineData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Session clean-up; its token and frequency are kept under the ReapSessions key, the key
        /// StartWorker uses for this job.
        /// </summary>
        private void ReapSessionData(object state)
        {
            // set rescheduling to false by default
            bool isRescheduled = false;

            int attempt = state != null ? (int)state : 0;

            try
            {
     
                // A configured database alone is not enough; without the lease this run only
                // reschedules itself.
                if (_leaseHeld && ((VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running))
                {
             
                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        repository.ReapSessionData();
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                // if failed use default retry count
                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    isRescheduled = true;
                    // Uses the ReapSessions key for the retry token as well, keeping StopWorker
                    // able to cancel it.
                    _schedulingTokens[DataManagementTask.ReapSessions] = MonitorScheduler.Instance.Schedule(ReapSessionData, attempt, _defaultRetrySpan);
                }
            }

            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapSessions);
                // Normal path: wait from now until the midnight derived from the session
                // frequency.
                _schedulingTokens[DataManagementTask.ReapSessions] = MonitorScheduler.Instance.Schedule(ReapSessionData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Reaping Application related deleted and invalid data 
        /// </summary>
        private void ReapApplicationData(object state)
        {
            // set rescheduling to false by default
            bool isRescheduled = false;

            // Null state marks a scheduled run rather than a retry.
            int attempt = state != null ? (int)state : 0;

            try
            {
     
                if (_leaseHeld && ((VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured) && Running))
                {
                 
                 
                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        // Deletes application data through a repository that is disposed right
                        // after this call.
                        repository.ReapApplicationData();
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                // if failed use default retry count
                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    isRescheduled = true;
                    // Retries stay under the ReapApplicationData key so that only one token per
                    // job is tracked.
                    _schedulingTokens[DataManagementTask.ReapApplicationData] = MonitorScheduler.Instance.Schedule(ReapApplicationData, attempt, _defaultRetrySpan);
                }
            }

            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapApplicationData);
                // Queued again only while Running is true, which ends the cycle once StopWorker
                // has run.
                _schedulingTokens[DataManagementTask.ReapApplicationData] = MonitorScheduler.Instance.Schedule(ReapApplicationData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Reaping ProbeEndpoint related deleted and invalid data 
        /// </summary>
        private void ReapProbeEndpointData(object state)
        {
            // set rescheduling to false by default
            bool isRescheduled = false;

            // Probe endpoint clean-up starts last by default (57 minutes) but otherwise follows
            // the same flow; state null means attempt 0.
            int attempt = state != null ? (int)state : 0;

            try
            {
                // since this reaper is now running as a leased worker on both platforms, additional checks for AMP Platform are added that are file configured
                // this check will insure that reping only runs when site is configured
                if (_leaseHeld && ((VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured)  && Running))
                {
                    using (var repository = new DataManagementRepository(DatabaseContext.DatabaseContextCreator(_virtualSiteContext)))
                    {
                        repository.ReapProbeEndpointData();
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());

                // if failed use default retry count
                if (attempt < _defaultRetryCount)
                {
                    // increment counter and reschedule
                    attempt++;
                    isRescheduled = true;
                    // After the retry count is used up, the last failure is only logged and the
                    // daily schedule takes over below.
                    _schedulingTokens[DataManagementTask.ReapProbeEndpointData] = MonitorScheduler.Instance.Schedule(ReapProbeEndpointData, attempt, _defaultRetrySpan);
                }
            }

            if (Running && !isRescheduled)
            {
                var nextDay = GetNextDay(DataManagementTask.ReapProbeEndpointData);
                // Uses the ReapProbeEndpointData frequency to pick the next midnight.
                _schedulingTokens[DataManagementTask.ReapProbeEndpointData] = MonitorScheduler.Instance.Schedule(ReapProbeEndpointData, null, nextDay - DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Overwrites all seven frequencies from configuration and logs each value in hours.
        /// Because GetNextDay rounds now plus the span down to midnight, 48 hours runs a job every
        /// second day, while any span shorter than the rest of the day still gives the next
        /// midnight.
        /// </summary>
        private void SetReapingDefaultTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultReapingTimeSpans[DataManagementTask.ReapSessions] = TimeSpan.FromHours(configuration.ReapSessionFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Sessions Default Time (hours) set to {0}", configuration.ReapSessionFrequencyHours);
            _defaultReapingTimeSpans[DataManagementTask.ReapCatalogData] = TimeSpan.FromHours(configuration.ReapCatalogFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Catalogs Default Time (hours) set to {0}", configuration.ReapCatalogFrequencyHours);
            _defaultReapingTimeSpans[DataManagementTask.ReapHypervisorData] = TimeSpan.FromHours(configuration.ReapHypervisorFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Hypervisors Default Time (hours) set to {0}", configuration.ReapHypervisorFrequencyHours);
            _defaultReapingTimeSpans[DataManagementTask.ReapDesktopGroupData] = TimeSpan.FromHours(configuration.ReapDesktopGroupFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Desktop Groups Default Time (hours) set to {0}", configuration.ReapDesktopGroupFrequencyHours);
            _defaultReapingTimeSpans[DataManagementTask.ReapMachineData] = TimeSpan.FromHours(configuration.ReapMachineFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Machines Default Time (hours) set to {0}", configuration.ReapMachineFrequencyHours);
            _defaultReapingTimeSpans[DataManagementTask.ReapApplicationData] = TimeSpan.FromHours(configuration.ReapApplicationFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Applications Default Time (hours) set to {0}", configuration.ReapApplicationFrequencyHours);
            _defaultReapingTimeSpans[DataManagementTask.ReapProbeEndpointData] = TimeSpan.FromHours(configuration.ReapProbeEndpointFrequencyHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping ProbeEndpoint Default Time (hours) set to {0}", configuration.ReapProbeEndpointFrequencyHours);
        }

        /// <summary>
        /// Overwrites all seven startup delays and logs each value in minutes. Only StartWorker
        /// reads them, so jobs that are already scheduled keep their timing.
        /// </summary>
        private void SetReapingStartupDelayTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapSessions] = TimeSpan.FromMinutes(configuration.ReapSessionStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Sessions Startup Delay Time (minutes) set to {0}", configuration.ReapSessionStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapCatalogData] = TimeSpan.FromMinutes(configuration.ReapCatalogStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Catalogs Startup Delay Time (minutes) set to {0}", configuration.ReapCatalogStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapHypervisorData] = TimeSpan.FromMinutes(configuration.ReapHypervisorStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Hypervisors Startup Delay Time (minutes) set to {0}", configuration.ReapHypervisorStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapDesktopGroupData] = TimeSpan.FromMinutes(configuration.ReapDesktopGroupStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Desktop Groups Startup Delay Time (minutes) set to {0}", configuration.ReapDesktopGroupStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapMachineData] = TimeSpan.FromMinutes(configuration.ReapMachineStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Machines Startup Delay Time (minutes) set to {0}", configuration.ReapMachineStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapApplicationData] = TimeSpan.FromMinutes(configuration.ReapApplicationStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping Applications Startup Delay Time (minutes) set to {0}", configuration.ReapApplicationStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.ReapProbeEndpointData] = TimeSpan.FromMinutes(configuration.ReapProbeEndpointStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Reaping ProbeEndpoint Startup Delay Time (minutes) set to {0}", configuration.ReapProbeEndpointStartupDelayMinutes);
        }

        /// <summary>
        /// Adds the task's frequency to now, cuts the result down to midnight, and uses the
        /// following midnight if that lands on today. At 02:30 UTC with 24 hours, now plus the span
        /// is 02:30 tomorrow, giving 00:00 tomorrow, a 21.5-hour wait. At 10:00 with 6 hours, 16:00
        /// today is cut down to today, so 00:00 tomorrow is returned.
        /// </summary>
        private DateTime GetNextDay(DataManagementTask task)
        {
            var dtNow = DateTime.UtcNow;
            // Built from UtcNow's date parts, so both midnights are UTC calendar days; the callers
            // subtract DateTime.UtcNow to get the delay.
            var dtCurDay = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, 0, 0, 0);

            var dtNext = dtNow.Add(_defaultReapingTimeSpans[task]);
            var dtNextDay = new DateTime(dtNext.Year, dtNext.Month, dtNext.Day, 0, 0, 0);

            // Compares whole dates only, since both values were cut down to midnight.
            if (!(dtNextDay == dtCurDay))
            {
                return dtNextDay;
            }
            
            // Rare scenario. If dtNextDay is Today, move on to the following day.
            return dtNextDay.AddDays(1);
        }
    }
}
