/*
 * Runs six recurring background jobs that send monitor data to CAS: one event hub send, plus syncs
 * for session, machine, application, hypervisor and catalog data. StartWorker queues each job on
 * MonitorScheduler after its startup delay. When a job fires, it does its work only if the data
 * sync lease is held, the database connection is configured, the worker is still running and the
 * job's feature check passes; it then opens a database context and a DataManagementRepository for
 * a single call. A job that throws is queued again with a try count, up to the configured limit;
 * otherwise it queues its next normal run. The configuration listener rewrites the shared interval
 * and delay tables, the retry settings and the daily start hour, and the lease listeners keep
 * _leaseHeld current.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using ServiceCommon = Obrotro.Fma.Sdk.ServiceCommon;
using Unity;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Each instance keeps its own scheduler tokens, lease flag and retry settings. The interval
    /// and startup delay tables are static, so every instance shares them.
    /// </summary>
    public class EventSenderWorker : MonitorWorker
    {
        #region Fields

        /// <summary>
        /// Runs once, when the type is first used. It registers MonitorFeatureCheck only if the
        /// Unity default container has no IMonitorFeatureCheck yet, so an existing registration is
        /// kept.
        /// </summary>
        static EventSenderWorker()
        {
            if (!UnityDependencies.Default.IsRegistered<IMonitorFeatureCheck>())
            {
                UnityDependencies.Default.RegisterType<IMonitorFeatureCheck, MonitorFeatureCheck>();
            }
        }

        /// <summary>
        /// Gap between normal runs of each task. The event hub task adds it to the current time;
        /// the five sync tasks add it to today's start hour. These built-in values hold until
        /// ConfigChangeListener replaces them through SetDefaultTimeSpans, and the replacement
        /// reaches every instance.
        /// </summary>
        private static Dictionary<DataManagementTask, TimeSpan> _defaultConsolidationTimeSpans = new Dictionary<DataManagementTask, TimeSpan> {
            { DataManagementTask.SyncMonitorDataToCasEventHub, TimeSpan.FromHours(1) },
            { DataManagementTask.SyncSessionDataToCas, TimeSpan.FromHours(24) },
            { DataManagementTask.SyncMachineDataToCas, TimeSpan.FromHours(24) },
            { DataManagementTask.SyncApplicationDataToCas, TimeSpan.FromHours(24) },
            { DataManagementTask.SyncHypervisorDataToCas, TimeSpan.FromHours(1)},
            { DataManagementTask.SyncCatalogDataToCas, TimeSpan.FromHours(1)}
        };

        /// <summary>
        /// Latest pending scheduler token per task. The initial schedule, each retry and each next
        /// run all overwrite the task's entry, so StopWorker cancels only the most recent queued
        /// run of each task.
        /// </summary>
        private Dictionary<DataManagementTask, int> _schedulingTokensEventHub = new Dictionary<DataManagementTask, int>();

        /// <summary>
        /// Delay from StartWorker to each task's first run, read only in StartWorker. The sync task
        /// defaults are staggered 10 minutes apart from 60, the same offsets
        /// SetStartupDelayTimeSpans adds to the configured base delay.
        /// </summary>
        private static Dictionary<DataManagementTask, TimeSpan> _defaultStartupDelayTimeSpans = new Dictionary<DataManagementTask, TimeSpan> {
            { DataManagementTask.SyncMonitorDataToCasEventHub, TimeSpan.FromMinutes(1) },
            { DataManagementTask.SyncSessionDataToCas, TimeSpan.FromMinutes(60) },
            { DataManagementTask.SyncMachineDataToCas, TimeSpan.FromMinutes(70) },
            { DataManagementTask.SyncApplicationDataToCas, TimeSpan.FromMinutes(80) },
            { DataManagementTask.SyncHypervisorDataToCas, TimeSpan.FromMinutes(90)},
            { DataManagementTask.SyncCatalogDataToCas, TimeSpan.FromMinutes(100)}
        };

        /// <summary>
        /// Hour of the day on which the five sync tasks anchor their next run. It stays 1 until a
        /// configuration arrives.
        /// </summary>
        private int _defaultStartHour = 1;
        /// <summary>
        /// Checked by every task before any work. While false, tasks still fire and reschedule but
        /// send nothing.
        /// </summary>
        private bool _leaseHeld;
        /// <summary>
        /// Delay before an event hub retry. It is zero until configuration sets it.
        /// </summary>
        private TimeSpan _defaultRetrySpan;
        /// <summary>
        /// Delay before a retry of any of the five sync tasks. It is zero until configuration sets
        /// it.
        /// </summary>
        private TimeSpan _defaultRetrySpanForSync;
        /// <summary>
        /// Maximum number of retries after a failure, shared by all six tasks. It stays 0 until
        /// configuration sets it, and at 0 a failed run gets no retry and goes straight to its
        /// normal reschedule.
        /// </summary>
        private int _defaultRetryCount;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the virtual site context unset, so StartWorker registers with the global
        /// SiteServicesLeaseStateManager.Instance.
        /// </summary>
        public EventSenderWorker()
        {
        }

        /// <summary>
        /// Passes the site context to the base. StartWorker then registers for lease changes
        /// through that context's lease state manager.
        /// </summary>
        public EventSenderWorker(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext)
        {
        }

        #endregion

        #region Overrides of MonitorWorkerBase

        /// <summary>
        /// A null configuration is ignored and the earlier values stay. The interval and delay
        /// tables are static, so an update received by one instance changes them for all instances.
        /// Changed startup delays only matter for the next StartWorker.
        /// </summary>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            if (newConfig == null)
            {
                return;
            }
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Inside EventSenderWorker ConfigChangeListener");
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMonitorDataToCasEventHubFrequencyInMinutes {0}, SyncMonitorDataToCasEventHubStartupDelayMinutes {1}, SyncMonitorDataToCasEventHubRetryMinutes {2}", newConfig.SyncMonitorDataToCasEventHubFrequencyInMinutes, newConfig.SyncMonitorDataToCasEventHubStartupDelayMinutes, newConfig.SyncMonitorDataToCasEventHubRetryMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncDataToCasFrequencyInMinutes {0}, SyncDataToCasStartupDelayMinutes : {1}, SyncDataToCasRetryMinutes {2}", newConfig.SyncDataToCasFrequencyInMinutes, newConfig.SyncDataToCasStartupDelayMinutes, newConfig.SyncDataToCasRetryMinutes);
            SetDefaultTimeSpans(newConfig);
            SetStartupDelayTimeSpans(newConfig);
            // The event hub task has its own retry delay; the five sync tasks share the one set on
            // the next line.
            _defaultRetrySpan = TimeSpan.FromMinutes(newConfig.SyncMonitorDataToCasEventHubRetryMinutes);
            _defaultRetrySpanForSync = TimeSpan.FromMinutes(newConfig.SyncDataToCasRetryMinutes);
            _defaultRetryCount = newConfig.DatabaseWorkerRetryCount;
            // The sync start hour is used only when it is later than the full poll hour. For
            // example, SyncDataToCasStartHour 3 with FullPollStartHour 2 gives 3.
            if (newConfig.SyncDataToCasStartHour > newConfig.FullPollStartHour)
            {
                _defaultStartHour = newConfig.SyncDataToCasStartHour;
            }
            else
            {
                // Otherwise the start hour is the hour after the full poll, wrapped to 0–23. For
                // example, full poll 23 with sync start 5 gives (23 + 1) % 24 = 0, and full poll 2
                // with sync start 2 gives 3.
                _defaultStartHour = (newConfig.FullPollStartHour + 1) % 24;
            }
        }

        /// <summary>
        /// Lease updates arriving through the base listener. A null lease leaves _leaseHeld
        /// unchanged.
        /// </summary>
        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            if (newLease == null)
            {
                return;
            }
            _leaseHeld = newLease.DataSyncLease;
        }
        
        /// <summary>
        /// Set true by StartWorker and false by StopWorker. Each task reads it twice: before doing
        /// work and before queuing its next normal run.
        /// </summary>
        public override bool Running { get; protected set; }

        /// <summary>
        /// Callback handed to RegisterListener in StartWorker. Unlike SiteServicesChangeListener it
        /// does not check for null, so it expects a state object.
        /// </summary>
        public void LeaseChanged(ISiteServicesLeaseState newState)
        {
            _leaseHeld = newState.DataSyncLease;
        }

        public override void StartWorker()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting the EventSender service");

            // A worker built with a site context listens to that site's lease manager; one built
            // without it uses the global instance.
            if (_virtualSiteContext != null)
            {
                // RegisterListener returns the current lease state, whose DataSyncLease seeds
                // _leaseHeld. Later changes arrive through LeaseChanged. This runs on every
                // StartWorker call, even when the worker is already running.
                _leaseHeld = _virtualSiteContext.SiteServicesLeaseStateManager.RegisterListener(LeaseChanged).DataSyncLease;
            }
            else
            {
                _leaseHeld = SiteServicesLeaseStateManager.Instance.RegisterListener(LeaseChanged).DataSyncLease;
            }

            // A second StartWorker while running queues nothing, so runs of each task are not
            // doubled.
            if (!Running)
            {
                // Set before any task is queued, so a task with a zero startup delay sees it true.
                Running = true;
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMonitorDataToCasEventHub event scheduled");
                // A null state tells the task it is on its first try (count 0). The token is kept
                // so StopWorker can cancel the run.
                _schedulingTokensEventHub[DataManagementTask.SyncMonitorDataToCasEventHub] = MonitorScheduler.Instance.Schedule(SendDbDataToCasEventHub, null, _defaultStartupDelayTimeSpans[DataManagementTask.SyncMonitorDataToCasEventHub]);
                _schedulingTokensEventHub[DataManagementTask.SyncSessionDataToCas] = MonitorScheduler.Instance.Schedule(SyncSessionDataToCas, null, _defaultStartupDelayTimeSpans[DataManagementTask.SyncSessionDataToCas]);
                _schedulingTokensEventHub[DataManagementTask.SyncMachineDataToCas] = MonitorScheduler.Instance.Schedule(SyncMachineDataToCas, null, _defaultStartupDelayTimeSpans[DataManagementTask.SyncMachineDataToCas]);
                _schedulingTokensEventHub[DataManagementTask.SyncApplicationDataToCas] = MonitorScheduler.Instance.Schedule(SyncApplicationDataToCas, null, _defaultStartupDelayTimeSpans[DataManagementTask.SyncApplicationDataToCas]);
                _schedulingTokensEventHub[DataManagementTask.SyncHypervisorDataToCas] = MonitorScheduler.Instance.Schedule(SyncHypervisorDataToCas, null, _defaultStartupDelayTimeSpans[DataManagementTask.SyncHypervisorDataToCas]);
                _schedulingTokensEventHub[DataManagementTask.SyncCatalogDataToCas] = MonitorScheduler.Instance.Schedule(SyncCatalogDataToCas, null, _defaultStartupDelayTimeSpans[DataManagementTask.SyncCatalogDataToCas]);
            }
        }

        /// <summary>
        /// Running is cleared before cancelling. A task that is already executing and has not yet
        /// passed its Running checks will then skip its work and its reschedule. The lease listener
        /// registered in StartWorker stays in place.
        /// </summary>
        public override void StopWorker()
        {
            Running = false;

            // Cancels only the latest token stored for each task; earlier tokens were overwritten
            // when the runs were rescheduled.
            foreach (var item in _schedulingTokensEventHub.Values)
            {
                MonitorScheduler.Instance.Cancel(item);
            }
        }

        /// <summary>
        /// Fixed worker name, which differs from the class name.
        /// </summary>
        public override string Name
        {
            get { return "CasEventSenderWorker"; }
        }
        #endregion

        /// <summary>
        /// Sends database data to the CAS event hub, then queues its own next run. The try count
        /// carried in state decides between a retry and a normal reschedule.
        /// </summary>
        private void SendDbDataToCasEventHub(object state)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SendDbDataToCasEventHub with state {0}", state);
            bool retryFlag = false;
            // A null state comes from a first or normal run and counts as try 0. A retry passes
            // the boxed int try count it scheduled.
            int tryCount = state == null ? 0 : (int)state;
            try
            {
                // If any of these nested checks fails, nothing is sent and no exception is raised,
                // so the method goes on to its normal reschedule.
                if (_leaseHeld)
                {
                    // When the virtual site manager is initialized, the per-site context's
                    // connection string setting decides; otherwise the global DatabaseContext
                    // configuration does.
                    if (ServiceCommon.VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured)
                    {
                        // Checked again here so that a StopWorker call made after the run was
                        // queued stops the work.
                        if (Running)
                        {
                            // The event hub send and the session sync both depend on the
                            // performance analytics check.
                            if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(_virtualSiteContext))
                            {
                                // The context and repository exist only for this single call and
                                // are disposed even if the call throws.
                                using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                {
                                    using (var repository = new DataManagementRepository(context))
                                    {
                                        repository.SendDBDataToCasEventHub();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                // Worked example with a retry count of 3: a first failure (state null, try 0)
                // queues a retry with 1, and failures at 1 and 2 queue tries 2 and 3. A failure at
                // 3 gets no retry, so it falls through to the normal reschedule below. A retry is
                // queued without checking Running, but a retry that fires after stop does no work
                // and queues nothing.
                if (tryCount < _defaultRetryCount)
                {
                    tryCount++;
                    retryFlag = true;
                    _schedulingTokensEventHub[DataManagementTask.SyncMonitorDataToCasEventHub] = MonitorScheduler.Instance.Schedule(SendDbDataToCasEventHub, tryCount, _defaultRetrySpan);
                }
            }

            // A queued retry stands in for the next run, so the normal reschedule is skipped. This
            // keeps exactly one pending run per task.
            if (Running && !retryFlag)
            {
                // The event hub task's next run is measured from now. For example, finishing at
                // 10:15 with a 60-minute interval queues the next run for 11:15.
                var activate = DateTime.Now.Add(_defaultConsolidationTimeSpans[DataManagementTask.SyncMonitorDataToCasEventHub]);
                _schedulingTokensEventHub[DataManagementTask.SyncMonitorDataToCasEventHub] = MonitorScheduler.Instance.Schedule(SendDbDataToCasEventHub, null, activate);
            }
        }
        /// <summary>
        /// Same gate, retry and reschedule pattern as SendDbDataToCasEventHub, but retries use the
        /// sync retry delay and the next run is anchored on the start hour.
        /// </summary>
        private void SyncSessionDataToCas(object state)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry SyncSessionDataToCas");
            bool retryFlag = false;
            int tryCount = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld)
                {
                    if (ServiceCommon.VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured)
                    {
                        if (Running)
                        {
                            if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(_virtualSiteContext))
                            {
                                using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                {
                                    using (var repository = new DataManagementRepository(context))
                                    {
                                        repository.SyncSessionDataToCas();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                if (tryCount < _defaultRetryCount)
                {
                    tryCount++;
                    retryFlag = true;
                    _schedulingTokensEventHub[DataManagementTask.SyncSessionDataToCas] = MonitorScheduler.Instance.Schedule(SyncSessionDataToCas, tryCount, _defaultRetrySpanForSync);
                }
            }

            if (Running && !retryFlag)
            {
                // The next run is anchored on the calendar day, not on when this run finished.
                // With start hour 1 and a 24-hour interval, a run finishing at 01:20 or at 14:00
                // both queue tomorrow at 01:00.
                var today = DateTime.Today.AddHours(_defaultStartHour);
                DateTime activate = today + _defaultConsolidationTimeSpans[DataManagementTask.SyncSessionDataToCas];
                _schedulingTokensEventHub[DataManagementTask.SyncSessionDataToCas] = MonitorScheduler.Instance.Schedule(SyncSessionDataToCas, null, activate);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("Exit SyncSessionDataToCas");
        }

        /// <summary>
        /// Same pattern as SyncSessionDataToCas, but gated by the infrastructure analytics feature
        /// check.
        /// </summary>
        private void SyncMachineDataToCas(object state)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry SyncMachineDataToCas");
            
            bool retryFlag = false;
            int tryCount = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld)
                {
                    if (ServiceCommon.VirtualSiteManager.Initialized
                        ? _virtualSiteContext.IsConnectionStringConfigured
                        : DatabaseContext.IsConfigured)
                    {
                        if (Running)
                        {
                            // Machine data has its own feature check, separate from the one used
                            // by the session and event hub tasks.
                            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_virtualSiteContext))
                            {
                                using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                {
                                    using (var repository = new DataManagementRepository(context))
                                    {
                                        repository.SyncMachineDataToCas();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                if (tryCount < _defaultRetryCount)
                {
                    tryCount++;
                    retryFlag = true;
                    _schedulingTokensEventHub[DataManagementTask.SyncMachineDataToCas] = MonitorScheduler.Instance.Schedule(SyncMachineDataToCas, tryCount, _defaultRetrySpanForSync);
                }
            }

            if (Running && !retryFlag)
            {
                // Anchored on today's start hour plus the shared sync interval, like the other
                // sync tasks.
                var today = DateTime.Today.AddHours(_defaultStartHour);
                DateTime activate = today + _defaultConsolidationTimeSpans[DataManagementTask.SyncMachineDataToCas];
                _schedulingTokensEventHub[DataManagementTask.SyncMachineDataToCas] = MonitorScheduler.Instance.Schedule(SyncMachineDataToCas, null, activate);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Exit SyncMachineDataToCas");
        }

        /// <summary>
        /// Same pattern as the other sync tasks, gated by the data ingestion feature check.
        /// </summary>
        private void SyncApplicationDataToCas(object state)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry SyncApplicationDataToCas");
            
            bool retryFlag = false;
            int tryCount = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld)
                {
                    if (ServiceCommon.VirtualSiteManager.Initialized
                        ? _virtualSiteContext.IsConnectionStringConfigured
                        : DatabaseContext.IsConfigured)
                    {
                        if (Running)
                        {
                            // Application data uses the data ingestion check rather than the
                            // analytics checks.
                            if (CasEventSenderHelper.DataIngestionFeatureCheck(_virtualSiteContext))
                            {
                                using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                {
                                    using (var repository = new DataManagementRepository(context))
                                    {
                                        repository.SyncApplicationDataToCas();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                if (tryCount < _defaultRetryCount)
                {
                    tryCount++;
                    retryFlag = true;
                    _schedulingTokensEventHub[DataManagementTask.SyncApplicationDataToCas] = MonitorScheduler.Instance.Schedule(SyncApplicationDataToCas, tryCount, _defaultRetrySpanForSync);
                }
            }

            if (Running && !retryFlag)
            {
                // Next run is today's start hour plus the sync interval, so it does not drift with
                // how long this run took.
                var today = DateTime.Today.AddHours(_defaultStartHour);
                DateTime activate = today + _defaultConsolidationTimeSpans[DataManagementTask.SyncApplicationDataToCas];
                _schedulingTokensEventHub[DataManagementTask.SyncApplicationDataToCas] = MonitorScheduler.Instance.Schedule(SyncApplicationDataToCas, null, activate);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("Exit SyncApplicationDataToCas");
        }

        /// <summary>
        /// Same pattern as the other sync tasks. It is gated by the operational data ingestion
        /// check, which it shares with the catalog sync.
        /// </summary>
        private void SyncHypervisorDataToCas(object state)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry SyncHypervisorDataToCas");
            
            bool retryFlag = false;
            int tryCount = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld)
                {
                    if (ServiceCommon.VirtualSiteManager.Initialized
                        ? _virtualSiteContext.IsConnectionStringConfigured
                        : DatabaseContext.IsConfigured)
                    {
                        if (Running)
                        {
                            // A false check skips the sync silently and still leads to a normal
                            // reschedule.
                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_virtualSiteContext))
                            {
                                using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                {
                                    using (var repository = new DataManagementRepository(context))
                                    {
                                        repository.SyncHypervisorDataToCas();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                if (tryCount < _defaultRetryCount)
                {
                    tryCount++;
                    retryFlag = true;
                    _schedulingTokensEventHub[DataManagementTask.SyncHypervisorDataToCas] = MonitorScheduler.Instance.Schedule(SyncHypervisorDataToCas, tryCount, _defaultRetrySpanForSync);
                }
            }

            if (Running && !retryFlag)
            {
                // With start hour 0 and a 24-hour interval, the next run is tomorrow at 00:00.
                var today = DateTime.Today.AddHours(_defaultStartHour);
                DateTime activate = today + _defaultConsolidationTimeSpans[DataManagementTask.SyncHypervisorDataToCas];
                _schedulingTokensEventHub[DataManagementTask.SyncHypervisorDataToCas] = MonitorScheduler.Instance.Schedule(SyncHypervisorDataToCas, null, activate);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("Exit SyncHypervisorDataToCas");
        }

        /// <summary>
        /// Same pattern as SyncHypervisorDataToCas, with the same feature check, but it calls the
        /// catalog sync on the repository.
        /// </summary>
        private void SyncCatalogDataToCas(object state)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry SyncCatalogDataToCas");
            
            bool retryFlag = false;
            int tryCount = state == null ? 0 : (int)state;
            try
            {
                if (_leaseHeld)
                {
                    if (ServiceCommon.VirtualSiteManager.Initialized
                        ? _virtualSiteContext.IsConnectionStringConfigured
                        : DatabaseContext.IsConfigured)
                    {
                        if (Running)
                        {
                            // Shares the operational data ingestion check with the hypervisor
                            // sync, so both are on or off together.
                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_virtualSiteContext))
                            {
                                using (var context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                                {
                                    using (var repository = new DataManagementRepository(context))
                                    {
                                        repository.SyncCatalogDataToCas();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                if (tryCount < _defaultRetryCount)
                {
                    tryCount++;
                    retryFlag = true;
                    _schedulingTokensEventHub[DataManagementTask.SyncCatalogDataToCas] = MonitorScheduler.Instance.Schedule(SyncCatalogDataToCas, tryCount, _defaultRetrySpanForSync);
                }
            }

            if (Running && !retryFlag)
            {
                // Like the other sync tasks, the next run is anchored on today's start hour plus
                // the shared interval.
                var today = DateTime.Today.AddHours(_defaultStartHour);
                DateTime activate = today + _defaultConsolidationTimeSpans[DataManagementTask.SyncCatalogDataToCas];
                _schedulingTokensEventHub[DataManagementTask.SyncCatalogDataToCas] = MonitorScheduler.Instance.Schedule(SyncCatalogDataToCas, null, activate);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("Exit SyncCatalogDataToCas");
        }

        /// <summary>
        /// Writes into the static table, so the change reaches every instance. The event hub task
        /// takes its own frequency setting, while the five sync tasks all share
        /// SyncDataToCasFrequencyInMinutes. The new values apply from each task's next normal
        /// reschedule onward.
        /// </summary>
        private static void SetDefaultTimeSpans(IMonitorSystemConfiguration configuration)
        {
            // Event hub interval, taken from its own frequency setting; the five entries below
            // share one setting.
            _defaultConsolidationTimeSpans[DataManagementTask.SyncMonitorDataToCasEventHub] = TimeSpan.FromMinutes(configuration.SyncMonitorDataToCasEventHubFrequencyInMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMonitorDataToCasEventHub Default Time (minutes) set to {0}", configuration.SyncMonitorDataToCasEventHubFrequencyInMinutes);
            _defaultConsolidationTimeSpans[DataManagementTask.SyncSessionDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasFrequencyInMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncSessionDataToCas interval (minutes) set to {0}", configuration.SyncDataToCasFrequencyInMinutes);
            _defaultConsolidationTimeSpans[DataManagementTask.SyncMachineDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasFrequencyInMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMachineDataToCas interval (minutes) set to {0}", configuration.SyncDataToCasFrequencyInMinutes);
            _defaultConsolidationTimeSpans[DataManagementTask.SyncApplicationDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasFrequencyInMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncApplicationDataToCas interval (minutes) set to {0}", configuration.SyncDataToCasFrequencyInMinutes);
            _defaultConsolidationTimeSpans[DataManagementTask.SyncHypervisorDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasFrequencyInMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncHypervisorDataToCas interval (minutes) set to {0}", configuration.SyncDataToCasFrequencyInMinutes);
            _defaultConsolidationTimeSpans[DataManagementTask.SyncCatalogDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasFrequencyInMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncCatalogDataToCas interval (minutes) set to {0}", configuration.SyncDataToCasFrequencyInMinutes);
        }
        /// <summary>
        /// Staggers first runs by adding 0, 10, 20, 30 and 40 minutes to the configured sync delay,
        /// in the order session, machine, application, hypervisor and catalog. For example, a base
        /// delay of 30 gives 30, 40, 50, 60 and 70 minutes. The event hub delay comes from its own
        /// setting.
        /// </summary>
        private static void SetStartupDelayTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultStartupDelayTimeSpans[DataManagementTask.SyncMonitorDataToCasEventHub] = TimeSpan.FromMinutes(configuration.SyncMonitorDataToCasEventHubStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMonitorDataToCasEventHub Startup Delay Time (minutes) set to {0}", configuration.SyncMonitorDataToCasEventHubStartupDelayMinutes);
            _defaultStartupDelayTimeSpans[DataManagementTask.SyncSessionDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncSessionDataToCas Startup Delay Time (minutes) set to {0}", configuration.SyncDataToCasStartupDelayMinutes);
            // Machine sync starts 10 minutes after the session sync's delay.
            _defaultStartupDelayTimeSpans[DataManagementTask.SyncMachineDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasStartupDelayMinutes + 10);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMachineDataToCas Startup Delay Time (minutes) set to {0}", configuration.SyncDataToCasStartupDelayMinutes + 10);
            _defaultStartupDelayTimeSpans[DataManagementTask.SyncApplicationDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasStartupDelayMinutes + 20);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncApplicationDataToCas Startup Delay Time (minutes) set to {0}", configuration.SyncDataToCasStartupDelayMinutes + 20);
            _defaultStartupDelayTimeSpans[DataManagementTask.SyncHypervisorDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasStartupDelayMinutes + 30);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncHypervisorDataToCas Startup Delay Time (minutes) set to {0}", configuration.SyncDataToCasStartupDelayMinutes + 30);
            _defaultStartupDelayTimeSpans[DataManagementTask.SyncCatalogDataToCas] = TimeSpan.FromMinutes(configuration.SyncDataToCasStartupDelayMinutes + 40);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncCatalogDataToCas Startup Delay Time (minutes) set to {0}", configuration.SyncDataToCasStartupDelayMinutes + 40);
        }
    }
}
