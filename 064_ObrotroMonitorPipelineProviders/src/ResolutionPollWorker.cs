/*
 * Runs a recurring database pass that looks up unresolved objects, but only while this worker
 * holds the resolution lease. StartWorker registers for lease changes, records the current lease,
 * and schedules the first PollData after the default span, which is two hours unless configuration
 * changes it. Each PollData run schedules the next one, using the shorter retry span (five minutes
 * by default) after a failure. Lease state arrives through the registered callback and
 * SiteServicesChangeListener, and the spans through ConfigChangeListener, so these fields are
 * shared between the scheduler callback and the notification handlers.
 */
using System;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using System.Data.Entity.Core;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Repository;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// Polls on a regular basis for any objects that aren't properly resolved after data upload, such as a partial update coming in without
    /// display name or root names which wasn't matched with existing data
    /// </summary>
    public class ResolutionPollWorker : MonitorWorker
    {
        private bool _leaseHeld;
        private TimeSpan _defaultTimeSpan = new TimeSpan(2, 0, 0);
        private TimeSpan _defaultRetrySpan = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Token of the most recently scheduled PollData run. Each run overwrites it, so StopWorker
        /// cancels only the pending run.
        /// </summary>
        private int _scheduleToken = MonitorScheduler.UninitializedToken;

        public ResolutionPollWorker() { }
        public ResolutionPollWorker(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext) { }

        public override string Name
        {
            get { return "ResolutionPollWorker"; }
        }

        public override bool Running
        {
            get;
            protected set;
        }

        public override void StartWorker()
        {
            if (_virtualSiteContext != null)
            {
                // The lease is read from the registration result. A worker started while already
                // holding the lease therefore works on its first run without waiting for a change
                // notification.
                _leaseHeld = _virtualSiteContext.SiteServicesLeaseStateManager.RegisterListener(this.LeaseChanged).ResolutionLease;
            }
            else
            {
                _leaseHeld = SiteServicesLeaseStateManager.Instance.RegisterListener(this.LeaseChanged).ResolutionLease;
            }

            // A repeated StartWorker while running still re-registers the listener and refreshes
            // the lease, but it does not start a second scheduling chain.
            if (!Running)
            {
                Running = true;
                _scheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, _defaultTimeSpan);
            }
        }

        public override void StopWorker()
        {
            // Running is cleared before the cancel. A PollData that is already executing then sees
            // false and does not reschedule itself.
            Running = false;

            if (_scheduleToken != MonitorScheduler.UninitializedToken)
            {
                MonitorScheduler.Instance.Cancel(_scheduleToken);
            }
        }

        public void LeaseChanged(ISiteServicesLeaseState newState)
        {
            _leaseHeld = newState.ResolutionLease;
        }

        /// <summary>
        /// Handler for the configuration changing notifications
        /// </summary>
        /// <param name="newConfig"></param>
        protected override void ConfigChangeListener(IMonitorSystemConfiguration newConfig)
        {
            // New spans take effect at the next scheduling. A run that is already pending keeps
            // the delay it was given.
            this._defaultTimeSpan = TimeSpan.FromHours(newConfig.ResolutionPollTimeHours);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution PollTime (hours) set to {0}", newConfig.ResolutionPollTimeHours);
            this._defaultRetrySpan = TimeSpan.FromMinutes(newConfig.ResolutionPollRetryPeriodMinutes);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Retry Span (minutes) set to {0}", newConfig.ResolutionPollRetryPeriodMinutes);
        }

        protected override void SiteServicesChangeListener(ISiteServicesLeaseState newLease)
        {
            _leaseHeld = newLease.ResolutionLease;
        }

        private void PollData(object state)
        {
            bool pollSucceeded = true;

            try
            {
                // Without the lease, or after a stop, the run does nothing but still counts as a
                // success. The next run is then scheduled at the normal span, and the lease is
                // checked again at that point.
                if (this._leaseHeld && Running)
                    RunResolutionPoll(_virtualSiteContext);
            }
            catch (Exception error)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Resolution Poll: Failed with error, rerunning at next retry interval.  Exception: {0}", error.ToString());
                pollSucceeded = false;
            }

            if (Running)
            {
                if (pollSucceeded == false)
                {
                    // After an exception the next attempt comes sooner. With the defaults, that is
                    // 5 minutes later instead of 2 hours.
                    _scheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, _defaultRetrySpan);
                }
                else
                {
                    _scheduleToken = MonitorScheduler.Instance.Schedule(this.PollData, null, _defaultTimeSpan);
                }
            }
        }
        private void RunResolutionPoll(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // With virtual sites, the site's own connection setting decides; otherwise the global
            // DatabaseContext setting does. If no database is configured, the run is a silent
            // no-op that counts as a success.
            bool isConnectionStringConfigured = Fma.Sdk.ServiceCommon.VirtualSiteManager.Initialized ? virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured;
            if (isConnectionStringConfigured)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution poll: Now running to make sure all objects have the complete information.");

                // The nested using blocks dispose the repository first and then the context it was
                // built on.
                using (DatabaseContext databaseContext = DatabaseContext.DatabaseContextCreator(virtualSiteContext))
                {
                    using (IDataUploadRepository dataRepository = new RalveVanCollectedDataUploadRepository(databaseContext))
                    {
                        // These three database exceptions are logged and swallowed here, so
                        // PollData treats the run as a success and waits the full span. Any other
                        // exception reaches PollData and triggers the retry span.
                        try
                        {
                            dataRepository.LookupUnresolvedObjectsForPoll();
                        }
                        catch (EntityCommandExecutionException ece)
                        {
                            string msg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Resolution Poll: Database access failed during data processing with command exception error. Exception: {0}", ece.ToString());
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", msg);
                        }
                        catch (EntityException ee)
                        {
                            string msg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Resolution Poll: Database access failed with entity exception error. Exception: {0}", ee.ToString());
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", msg);
                        }
                        catch (InvalidOperationException ioe)
                        {
                            string msg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Resolution Poll: Database access failed with error. Exception: {0}", ioe.ToString());
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", msg);
                        }
                    }
                }
            }
        }
    }
}
