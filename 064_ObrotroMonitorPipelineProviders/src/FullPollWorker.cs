/*
 * Puts a full set of polls onto the virtual-site or static polling queue: desktop group, catalog,
 * hypervisor, machine and session polls, plus application polls when the ApplicationMonitorData
 * feature is supported. Two scheduler chains drive it. An initial poll runs one minute after
 * StartWorker and is tracked in _initScheduleToken; a daily poll at FullPollStartHour is tracked
 * in _permanentSheduleToken, and StopWorker cancels both. A poll only queues work while this
 * instance holds the full-data-poll lease and is running, and a poll that throws is retried after
 * _defaultRetrySpan on the chain it came from. The configuration and lease listeners update the
 * start hour, the retry span and the lease flag that these steps read.
 */
using System;
using System.Globalization;
using System.Threading;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Repository.PollDefinitions;
using Obrotro.Fma.Sdk.ServiceCommon;

namespace Obrotro.Monitor.Pipeline.Providers
{
    public class FullPollWorker : MonitorWorker
    {
        private const string _applicationMonitorData = "ApplicationMonitorData";
        /// <summary>
        /// Stays 0, meaning midnight, until ConfigChangeListener sets it.
        /// </summary>
        private int _defaultStartHour;
        /// <summary>
        /// Five minutes until configuration supplies FullPollRetryPeriodMinutes.
        /// </summary>
        private TimeSpan _defaultRetrySpan = new TimeSpan(0, 0, 5, 0);
        private int _initScheduleToken = MonitorScheduler.UninitializedToken;
        private int _permanentSheduleToken = MonitorScheduler.UninitializedToken;
        /// <summary>
        /// While false, PollData skips the poll but still treats the run as successful, so the
        /// daily chain keeps rescheduling itself.
        /// </summary>
        private bool _leaseHeld;

        public FullPollWorker()
            : base(null)
        {
        }

        public FullPollWorker(MonitorVirtualSiteContextBase vsc)
            : base(vsc)
        {
        }

        /// <summary>
        /// Name of this worker.
        /// </summary>
        public override string Name
        {
            get { return "FullPollWorker"; }
        }

        /// <summary>
        /// Status of the Worker.
        /// </summary>
        public override bool Running { get; protected set; }

        /// <summary>
        /// Start this worker.  Public entry point for the Manager service.
        /// </summary>
        public override void StartWorker()
        {
            // Prevents a second start from creating duplicate scheduler chains.
            if (this.Running)
                return;
            this.Running = true;
            // The daily chain is scheduled before the initial poll, which is marked by the state
            // value true.
            this.SetScheduleStartTime();
            this._initScheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, true, TimeSpan.FromMinutes(1.0));
        }

        /// <summary>
        /// Stop this worker.  Public entry point for the Manager service.
        /// </summary>
        public override void StopWorker()
        {
            // Cleared first so that a PollData callback already in progress sees it and returns
            // without rescheduling.
            this.Running = false;
            if (this._initScheduleToken != MonitorScheduler.UninitializedToken)
                MonitorScheduler.Instance.Cancel(this._initScheduleToken);
            if (this._permanentSheduleToken == MonitorScheduler.UninitializedToken)
                return;
            MonitorScheduler.Instance.Cancel(this._permanentSheduleToken);
        }

        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            // New values apply only to schedules made afterwards; times already handed to the
            // scheduler are not moved.
            this._defaultStartHour = newConfig.FullPollStartHour;
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("FullPollStartHour set to {0}", (object) newConfig.FullPollStartHour);
            this._defaultRetrySpan = TimeSpan.FromMinutes(newConfig.FullPollRetryPeriodMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("FullPollRetrySpan (minutes) set to {0}", (object) newConfig.FullPollRetryPeriodMinutes);
        }

        /// <summary>
        /// Callback function to listen for changes to lease state.
        /// </summary>
        /// <param name="newLease">New lease state.</param>
        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            this._leaseHeld = newLease.FullDataPollLease;
        }

        private void PollData(object state)
        {
            var pollSucceeded = true;
            try
            {
                // Neither a missing lease nor a stopped worker is an error here, so pollSucceeded
                // stays true.
                if (this._leaseHeld && this.Running)
                    this.FullPoll();
            }
            catch (Exception ex)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Full Poll: Failed with error, rerunning at next retry interval.  Exception: {0}", (object) ex.ToString());
                pollSucceeded = false;
            }
            // Retries carry the state of the poll they repeat, so a retry of the initial poll stays
            // an initial poll: on success it does not call SetScheduleStartTime, and on failure its
            // next retry goes to _initScheduleToken.
            var isInitialPoll = state != null && Convert.ToBoolean(state);
            // A stopped worker schedules nothing further, whatever the outcome of the poll.
            if (!this.Running)
                return;
            if (!pollSucceeded)
            {
                // Passing the same state through keeps the retry on the chain it belongs to.
                var retryToken = MonitorScheduler.Instance.Schedule(this.PollData, state, this._defaultRetrySpan);
                if (isInitialPoll)
                    this._initScheduleToken = retryToken;
                else
                    this._permanentSheduleToken = retryToken;
            }
            else if (!isInitialPoll)
            {
                // A successful daily poll schedules the next day's run.
                this.SetScheduleStartTime();
            }
            else
            {
                // The initial chain is finished, so its token is cleared and StopWorker does not
                // cancel a completed job.
                this._initScheduleToken = MonitorScheduler.UninitializedToken;
            }
        }

        private void FullPoll()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting Full Poll");
            if (VirtualSiteManager.Initialized)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                    "Adding [FullDesktopGroupPoll, CatalogPoll, HypervisorPoll, MachinePoll, SessionPoll] to Virtual Site Polling Queue");
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<FullDesktopGroupPoll>(null);
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<CatalogPoll>(null);
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<HypervisorPoll>(null);
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<MachinePoll>(null);
                ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<SessionPoll>(null);
            }
            else
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                    "Adding [FullDesktopGroupPoll, CatalogPoll, HypervisorPoll, MachinePoll, SessionPoll] to Static Polling Queue");
                PollingQueue.AddToQueue<FullDesktopGroupPoll>(null);
                PollingQueue.AddToQueue<CatalogPoll>(null);
                PollingQueue.AddToQueue<HypervisorPoll>(null);
                PollingQueue.AddToQueue<MachinePoll>(null);
                PollingQueue.AddToQueue<SessionPoll>(null);
            }

            // The as-cast yields null when the context is null or does not implement
            // IVirtualSiteFeatureCheck, and that null is passed on to FeatureCheck.
            var virtualSiteFeatureCheck =
                (object) this._virtualSiteContext as IVirtualSiteFeatureCheck;

            if (FeatureCheck.CheckCurrentSupport(_applicationMonitorData, virtualSiteFeatureCheck))
            {
                if (VirtualSiteManager.Initialized)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Adding [ApplicationPoll, ApplicationInstancePoll] to Virtual Site Polling Queue");
                    ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<ApplicationPoll>(null);
                    ((VirtualSitePollingQueue)_virtualSiteContext.VirtualSitePollingQueue).AddToQueue<ApplicationInstancePoll>(null);
                }
                else
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Adding [ApplicationPoll, ApplicationInstancePoll] to Static Polling Queue");
                    PollingQueue.AddToQueue<ApplicationPoll>(null);
                    PollingQueue.AddToQueue<ApplicationInstancePoll>(null);
                }
            }
            else
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Application polls not included in full poll, PLT feature is not enabled for Application data.");
            }
        }

        private void SetScheduleStartTime()
        {
            // With start hour 2 at 14:30, today 02:00 has passed, so the poll is set for tomorrow
            // 02:00. At 01:00 it stays today 02:00. A time exactly equal to now also moves to the
            // next day.
            var safeTime = DateTime.Today.AddHours(_defaultStartHour);
            if (safeTime <= DateTime.Now)
                safeTime = safeTime.AddDays(1.0);
            this._permanentSheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, safeTime);
            // A token of -1 from Schedule is logged as a failure to schedule; no retry is set up
            // here.
            if (this._permanentSheduleToken == -1)
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("FullPoll failed to schedule at {0}",
                    (object) safeTime.ToString(CultureInfo.InvariantCulture));
            else
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("FullPoll scheduled to run at {0}",
                    (object) safeTime.ToString(CultureInfo.InvariantCulture));
        }
    }
}
