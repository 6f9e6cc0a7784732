/*
 * Periodically queues one session sync poll and one machine sync poll, while the data-sync lease
 * is held. StartWorker schedules the first PollData after the default span, which is one hour
 * unless configuration changes it. Each run schedules the next one, using the retry span (five
 * minutes by default) after an exception. This worker only feeds the site or global polling queue;
 * RalveVanPolledProvider's loop takes the requests from that queue and queries the broker.
 */
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Repository.PollDefinitions;
using System;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// Polls on a regular basis to make sure the data that we have is kept up to date and in sync when live ETW events are not.
    /// </summary>
    public class SyncPollWorker : MonitorWorker
    {
        /// <summary>
        /// Starts false and is set only by SiteServicesChangeListener. StartWorker does not read
        /// the lease, so runs do nothing until a lease notification arrives.
        /// </summary>
        private bool _leaseHeld;
        private TimeSpan _defaultTimeSpan = new TimeSpan(1, 0, 0);
        private TimeSpan _defaultRetrySpan = new TimeSpan(0, 5, 0);
        private int _scheduleToken = MonitorScheduler.UninitializedToken;

        public SyncPollWorker() { }

        public SyncPollWorker(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext) { }

        public override string Name
        {
            get { return "SyncPollWorker"; }
        }

        public override bool Running
        {
            get;
            protected set;
        }

        public override void StartWorker()
        {
            // Guards against scheduling a second chain when StartWorker is called again while
            // already running.
            if (!Running)
            {
                Running = true;
                _scheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, _defaultTimeSpan);
            }
        }

        public override void StopWorker()
        {
            if (_scheduleToken != MonitorScheduler.UninitializedToken)
            {
                // Cancels only the latest token, which each PollData run replaces when it
                // reschedules.
                MonitorScheduler.Instance.Cancel(_scheduleToken);
            }
            Running = false;
        }

        /// <summary>
        /// Handler for the configuration changing notifications
        /// </summary>
        /// <param name="newConfig"></param>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            this._defaultTimeSpan = TimeSpan.FromHours(newConfig.SyncPollTimeHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Sync PollTime set to {0}", newConfig.SyncPollTimeHours);
            this._defaultRetrySpan = TimeSpan.FromMinutes(newConfig.SyncPollRetryPeriodMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Sync Retry period (minutes) set to {0}", newConfig.SyncPollRetryPeriodMinutes);
        }

        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            _leaseHeld = newLease.DataSyncLease;
        }

        private void PollData(object state)
        {
            bool pollSucceeded = true;

            try
            {
                // Without the lease, the run enqueues nothing but still counts as a success, so
                // the next run comes after the full span.
                if (this._leaseHeld && Running)
                    RunSyncPoll();
            }
            catch (Exception error)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Sync Poll: Failed with error, rerunning at next retry interval.  Exception: {0}", error.ToString());
                pollSucceeded = false;
            }

            if (Running)
            {
                if (pollSucceeded == false)
                {
                    // With the defaults, a failed enqueue is retried after 5 minutes instead of 1
                    // hour.
                    _scheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, _defaultRetrySpan);
                }
                else
                {
                    _scheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, _defaultTimeSpan);
                }
            }
        }

        private void RunSyncPoll()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Sync Poll: Now running to make sure updated state info is populated about sessions and machines.");

            // Passing null ids makes PollingFactory skip segmentation and ask the broker for all
            // objects of that type in a single request.
            if (VirtualSiteManager.Initialized)
            {
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<SessionSyncPoll>(null);
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<MachineSyncPoll>(null);
            }
            else
            {
                PollingQueue.AddToQueue<SessionSyncPoll>(null);
                PollingQueue.AddToQueue<MachineSyncPoll>(null);
            }
        }
    }
}
