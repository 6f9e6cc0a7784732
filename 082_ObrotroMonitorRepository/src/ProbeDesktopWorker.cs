using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System.Runtime.CompilerServices;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Will retrieve dedicated and pooled desktops from broker service and will update probe desktops database records status.
    /// </summary>
    public class ProbeDesktopWorker : MonitorWorker
    {
        /// <summary>
        /// This is set from the data sync lease; the sync body runs only while this instance holds
        /// the lease.
        /// </summary>
        private bool _leaseHeld = false;
        // Configurable parameters
        private int _defaultRetryCount = 3;
        /// <summary>
        /// The daily period lives here so that GetNextDay can read it and configuration changes can
        /// replace it.
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultProbeDesktopWorkerTimeSpans = new Dictionary<DataManagementTask, TimeSpan>
                                                { 
                                                    {DataManagementTask.ProbeDesktopSync, new TimeSpan(24,0,0)}
                                                   
                                                };


        /// <remarks> Retry duration on error</remarks>
        private TimeSpan _defaultRetrySpan = new TimeSpan(1, 0, 0);
        /// <summary>
        /// The first run waits this long after start; a configuration change only takes effect if
        /// it arrives before StartWorker schedules the run.
        /// </summary>
        private Dictionary<DataManagementTask, TimeSpan> _defaultStartupDelayTimeSpans = new Dictionary<DataManagementTask, TimeSpan>
                                                { 
                                                    {DataManagementTask.ProbeDesktopSync, new TimeSpan(0,2,0)}
                                                };

        // Scheduling data
        private Dictionary<DataManagementTask, int> _schedulingTokens = new Dictionary<DataManagementTask, int>();

        public ProbeDesktopWorker()
        {
        }

        public ProbeDesktopWorker(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext)
        {
        }


        /// <summary>
        /// identify the worker name
        /// </summary>
        public override string Name
        {
            get { return "ProbeDesktopWorker"; }
        }

        /// <summary>
        /// Listener for config values updates
        /// </summary>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            if (newConfig != null)
            {
                // Set the custom values of the worker service
                SetProbeDesktopWorkerDefaultTimeSpans(newConfig);
                SetProbeDesktopWorkerStartupDelayTimeSpans(newConfig);
                // The retry delay is set in whole hours from configuration.
                _defaultRetrySpan = TimeSpan.FromHours(newConfig.ProbeDesktopWorkerRetryHours);

                // Apply the new retry count
                _defaultRetryCount = newConfig.DatabaseWorkerRetryCount;
            }
        }

        /// <summary>
        /// Listener for site services lease state updates
        /// </summary>
        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            if (newLease != null)
            {
                _leaseHeld = newLease.DataSyncLease;
            }
        }

        /// <summary>
        /// Automatically controls the execution flow for contexted the class instance.
        /// </summary>
        public override bool Running { get; protected set; }

        /// <summary>
        /// Receive callbacks once a lease has changed.
        /// </summary>
        /// <param name="newState">The ISiteServicesLease already modified with the state received.</param>
        public void LeaseChanged(ISiteServicesLeaseState newState)
        {
            _leaseHeld = newState.DataSyncLease;
        }

        /// <summary>
        /// This service will retrieve dedicated and pooled desktops from broker service and will update probe desktops database records status
        /// </summary>
        public override void StartWorker()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting the probe dekstop worker service.");
            if (_virtualSiteContext != null)
            {
                // The listener keeps _leaseHeld current later on; the returned state sets its
                // value now.
                ISiteServicesLeaseState dataManagementSyncLease = _virtualSiteContext.SiteServicesLeaseStateManager.RegisterListener(LeaseChanged);
                _leaseHeld = dataManagementSyncLease.DataSyncLease;
            }
            else
            {
                ISiteServicesLeaseState dataManagementSyncLease = SiteServicesLeaseStateManager.Instance.RegisterListener(LeaseChanged);
                _leaseHeld = dataManagementSyncLease.DataSyncLease;
            }

            // This guard stops a second StartWorker call from adding another schedule, although
            // the lease listener above is registered again on each call.
            if (!Running)
            {
                // Set before the task is queued, so a zero startup delay still sees it true.
                Running = true;
                _schedulingTokens[DataManagementTask.ProbeDesktopSync] = MonitorScheduler.Instance.Schedule(UpdateProbeDesktopData, null,
                    _defaultStartupDelayTimeSpans[DataManagementTask.ProbeDesktopSync]);
            }
        }

        /// <summary>
        /// Stops the current ProbeDesktopWorker Service
        /// </summary>
        public override void StopWorker()
        {
            Running = false;
            // Only the latest token per task is kept, so cancelling these values stops the pending
            // run or retry.
            foreach (var token in _schedulingTokens.Values)
            {
                MonitorScheduler.Instance.Cancel(token);
            }
        }

        /// <summary>
        /// Update the probedesktop records Lifecyclestate to 1 if broker is no longer exposing the probe desktop in its "BrowserName" value.  
        /// </summary>
        /// <param name="state">Retry count for Data. If retry count reaches the configured limit, then wait for next iteration for data refresh</param>
        private void UpdateProbeDesktopData(object state)
        {
            // Retry handling
            bool retryPerformed = false;
            // A null state means a scheduled run; an integer is the count of retries already made.
            int retryCount = (state == null) ? 0 : (int)state;

            try
            {
                // Without the lease the body is skipped, but the next daily run is still scheduled
                // below.
                if (_leaseHeld)
                {
                    var databasePresent = VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured;

                    if (databasePresent && Running)
                    {
                        using (var databaseContext = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                           
                            StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("Fetch probe configured desktops (dedicated).");
                            var probeDesktopRecords = databaseContext.ProbeDesktop.ToList();
                            
                            //Get all the respected dedicated machine from broker service web API.
                            var brokerDedicatedDesktops = BrokerClient.GetBrokerDedicatedDesktops(probeDesktopRecords.Select(p => p.DesktopBrokerId).ToArray());
                            var desktopList = new List<BrokerPublishedDesktop>();
                            if (brokerDedicatedDesktops != null) // Null check if no dedicated desktops in site.
                            {
                                foreach (Dictionary<string, object> brokerDesktop in brokerDedicatedDesktops)
                                {
                                    var brokerPublishedDesktop = new BrokerPublishedDesktop();

                                    // Each property of BrokerPublishedDesktop is filled from the
                                    // key of the same name; a missing key throws, and that failure
                                    // goes to the retry path.
                                    foreach (var property in brokerPublishedDesktop.GetType().GetProperties().ToList())
                                    {
                                        object value = brokerDesktop[property.Name];
                                        property.SetValue(brokerPublishedDesktop, value, null);
                                    }

                                    desktopList.Add(brokerPublishedDesktop);
                                }
                            }

                            StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("Fetch probe configured desktops (pooled).");
                            //Get all the respected pooled machine from broker service web API.
                            var brokerPooledDesktops = BrokerClient.GetBrokerPooledDesktops(probeDesktopRecords.Select(p => p.DesktopBrokerId).ToArray());

                            if (brokerPooledDesktops != null) // Null check if no pooled desktops in site.
                            {
                                foreach (Dictionary<string, object> brokerDesktop in brokerPooledDesktops)
                                {
                                    var brokerPublishedDesktop = new BrokerPublishedDesktop();

                                    foreach (var property in brokerPublishedDesktop.GetType().GetProperties().ToList())
                                    {
                                        object value = brokerDesktop[property.Name];
                                        property.SetValue(brokerPublishedDesktop, value, null);
                                    }
                                    desktopList.Add(brokerPublishedDesktop);
                                }
                            }

                            //Fetch only non-existing probedesktop records  from broker commands

                            var updateRecordsId = probeDesktopRecords.Where(l2 => !desktopList.Any(l1 => l1.BrowserName == l2.DesktopBrokerId)).Select(p => p.Id).ToList();

                            // LifecycleState 1 marks the record as no longer published. The
                            // modified date uses local time, while scheduling uses UTC.
                            databaseContext.ProbeDesktop.Where(x => updateRecordsId.Contains(x.Id)).ToList().ForEach(a => { a.LifecycleState = 1; a.LastModifiedDate = DateTime.Now; });

                            databaseContext.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a lost broker call, is logged and retried up to the
                // configured count, each retry after the retry delay.
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());

                // Apply retry scheme if not already performed
                if (retryCount < _defaultRetryCount)
                {
                    retryCount++;
                    retryPerformed = true;
                    _schedulingTokens[DataManagementTask.ProbeDesktopSync] = MonitorScheduler.Instance.Schedule(UpdateProbeDesktopData, retryCount,
                        _defaultRetrySpan);
                }
            }

            // After success, after a skipped run or once retries are used up, the next run is put
            // on the daily schedule; a pending retry takes its place instead.
            if (Running && !retryPerformed)
            {
                // If it's the last retry then schedule the next cycle of ProbeDesktopData, otherwise wait for already sheduled retry).
                DateTime nextDay = GetNextDay(DataManagementTask.ProbeDesktopSync);
                _schedulingTokens[DataManagementTask.ProbeDesktopSync] = MonitorScheduler.Instance.Schedule(UpdateProbeDesktopData, null,
                    nextDay - DateTime.UtcNow);
            }

        }


        /// <summary>
        /// Update the  Probe desktop regular internval from config manager value
        /// </summary>
        private void SetProbeDesktopWorkerDefaultTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultProbeDesktopWorkerTimeSpans[DataManagementTask.ProbeDesktopSync] = TimeSpan.FromHours(configuration.ProbeDesktopWorkerDefaultTimeSpanHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Probe desktop worker Default Time (hours) set to {0}",
                configuration.ProbeDesktopWorkerDefaultTimeSpanHours);
        }

        /// <summary>
        /// Update the Probe Desktop Work intial start delay time from config manager value
        /// </summary>
        private void SetProbeDesktopWorkerStartupDelayTimeSpans(IMonitorSystemConfiguration configuration)
        {
            _defaultStartupDelayTimeSpans[DataManagementTask.ProbeDesktopSync] = TimeSpan.FromMinutes(configuration.ProbeDesktopWorkerStartupDelayMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Probe desktop worker Startup Delay Time (minutes) set to {0}",
                configuration.ProbeDesktopWorkerStartupDelayMinutes);
        }

        /// <summary>
        /// Gets the next time to perform a ProbeDesktop data sync for the specific data management task if past midnight today.
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private DateTime GetNextDay(DataManagementTask task)
        {
            // This computes the UTC midnight that follows now plus the period. With a 24h period
            // at 10:00 the next run is the next midnight, 14h away.
            var currentTime = DateTime.UtcNow;
            var currentDay = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, 0, 0, 0);

            var nextTime = currentTime.Add(_defaultProbeDesktopWorkerTimeSpans[task]);
            var nextDay = new DateTime(nextTime.Year, nextTime.Month, nextTime.Day, 0, 0, 0);

            // If at midnight, schedule for next day instead
            if (nextDay == currentDay)
            {
                nextDay = nextDay.AddDays(1);
            }
            return nextDay;
        }
    }
}
