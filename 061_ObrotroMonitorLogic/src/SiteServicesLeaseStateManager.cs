using System;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Site services lease manager
    /// </summary>
    public class SiteServicesLeaseStateManager : ISiteServicesLeaseState
    {
        /// <summary>
        /// Guards the callback list so registration and broadcast never run at the same time.
        /// </summary>
        private readonly object _rootObject = new object();

        /// <summary>
        /// Default constructor is private for singleton pattern
        /// </summary>
        private SiteServicesLeaseStateManager()
        {

        }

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
        /// Indicates whether the lease for name resolution is held by this process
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
        /// Lazy gives thread-safe, one-time construction, so every caller shares a single
        /// process-wide instance.
        /// </summary>
        private static readonly Lazy<SiteServicesLeaseStateManager> _instance = new Lazy<SiteServicesLeaseStateManager>(() => new SiteServicesLeaseStateManager());

        /// <summary>
        /// Property for singleton instance of SiteServicesLeaseStateManager
        /// </summary>
        public static SiteServicesLeaseStateManager Instance
        {
            // The first read creates the instance; no lease is held until a setter is called.
            get { return _instance.Value; }
        }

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
        /// Runs every listener with the lock held, so a listener that registers from another thread
        /// and waits for it would deadlock.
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
        /// There is no way to unregister, so listeners stay referenced for the life of this object.
        /// </summary>
        private Action<ISiteServicesLeaseState> SiteServicesDelegates
        {
            get;
            set;
        }
    }
}
