using System;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// VirtualSite Site services lease manager
    /// </summary>
    public class VirtualSiteServicesLeaseStateManager : ISiteServicesLeaseState
    {
        /// <summary>
        /// One of these exists per virtual site, unlike the process-wide singleton, so each tenant
        /// tracks its own leases and listeners.
        /// </summary>
        private readonly object _rootObject = new object();

        /// <summary>
        /// Indicates whether the lease to sync setting is held by this process
        /// </summary>
        public Boolean DataSyncLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for groomer is held by this process
        /// </summary>
        public Boolean GroomingLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for broker id resolution service is held by this process
        /// </summary>
        public Boolean ResolutionLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for the broker consolidation service is held by this process
        /// </summary>
        public Boolean ConsolidationLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for the broker full data poll service is held by this process
        /// </summary>
        public Boolean FullDataPollLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for the notification engine is held by this process
        /// </summary>
        public Boolean NotificationEngineLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for name resolutin is held by this process
        /// </summary>
        public Boolean NameResolutionLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for the prediction service is held by this process 
        /// </summary>
        public Boolean PredictionLease
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the lease for the operational events service is held by this process 
        /// </summary>
        public Boolean OperationalEventLease { get; private set; }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetDataSyncLease(bool newValue)
        {
            // The flag is written outside the lock, so a listener may see other flags change while
            // it is being notified.
            this.DataSyncLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetGroomingLease(bool newValue)
        {
            this.GroomingLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetResolutionLease(bool newValue)
        {
            this.ResolutionLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetConsolidationLease(bool newValue)
        {
            this.ConsolidationLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetFullDataPollLease(bool newValue)
        {
            this.FullDataPollLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetNameResolutionLease(bool newValue)
        {
            this.NameResolutionLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetNotificationEngineLease(bool newValue)
        {
            this.NotificationEngineLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetPredictionLease(bool newValue)
        {
            this.PredictionLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Sets new value for the given setting and notifies all registered callbacks
        /// </summary>
        /// <param name="newValue">true or false</param>
        public void SetOperationalEventLease(bool newValue)
        {
            this.OperationalEventLease = newValue;
            BroadcastSettings();
        }

        /// <summary>
        /// Add a user callback to listen to setting change.
        /// This method return interface that allow you to retrieve multiple settings value
        /// </summary>
        /// <param name="callback">specified callback function</param>
        /// <returns>ISiteServicesLeaseState interface</returns>
        public ISiteServicesLeaseState RegisterListener(Action<ISiteServicesLeaseState> callback)
        {
            // Stays null when the callback is null, so callers can tell that nothing was
            // registered.
            ISiteServicesLeaseState returnObject = null;

            if (callback != null)
            {
                lock (_rootObject)
                {
                    // Callbacks are combined into one multicast delegate; registering the same
                    // callback twice makes it run twice on each broadcast.
                    this.SiteServicesDelegates += callback;

                    returnObject = this;
                }
            }

            return returnObject;
        }

        /// <summary>
        /// Runs every listener with the lock held, so a listener must not block on another thread
        /// that registers with this manager.
        /// </summary>
        private void BroadcastSettings()
        {
            lock (_rootObject)
            {

                if (this.SiteServicesDelegates != null)
                {
                    // Listeners run in registration order; if one throws, the rest are skipped and
                    // the exception reaches the setter's caller.
                    this.SiteServicesDelegates(this);
                }
            }
        }

        /// <summary>
        /// There is no way to unregister, so listeners stay referenced for as long as this manager
        /// exists.
        /// </summary>
        private Action<ISiteServicesLeaseState> SiteServicesDelegates
        {
            get;
            set;
        }
    }
}
