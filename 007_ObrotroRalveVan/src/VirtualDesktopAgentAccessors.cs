namespace Obrotro.RalveVan
{
    /// <summary>
    /// Each property reads its named policy value through FindSetting on every get, so the value
    /// follows the current lock, cache and session choice of this instance.
    /// </summary>
    public class VirtualDesktopAgentAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // Only one shared instance may exist; a second call throws instead of silently
            // replacing the instance other callers already hold.
            if (Settings != null)
                throw new System.InvalidOperationException("VirtualDesktopAgentAccessors.Initialize called repeatedly");

            // Settings is assigned before Init, so if Init throws, Settings stays set and any
            // later Initialize call throws too.
            Settings = new VirtualDesktopAgentAccessors();

            // Preloading turns caching off before Init runs, so Init sees the final caching mode
            // for the shared instance.
            if (preload)
                Settings.Caching = Obrotro.GroupPolicy.Accessors.CacheSetting.NoCaching;

            Settings.Init();
        }

        /// <summary>
        /// Binds this instance to one session id; Init runs after the id is set so the lookups it
        /// prepares use that session.
        /// </summary>
        public VirtualDesktopAgentAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Same as the session id form, but keyed by a session key.
        /// </summary>
        public VirtualDesktopAgentAccessors(System.Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Locking and caching are set before Init so Init starts with the chosen modes rather than
        /// the defaults.
        /// </summary>
        public VirtualDesktopAgentAccessors(Obrotro.GroupPolicy.Accessors.LockSetting locking, Obrotro.GroupPolicy.Accessors.CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Used only by Initialize, which sets caching and calls Init itself; this constructor does
        /// not call Init.
        /// </summary>
        private VirtualDesktopAgentAccessors()
        {
        }

        public System.String SiteGUID
        {
            get { return FindSetting<System.String>("SiteGUID"); }
        }

        /// <summary>
        /// [bool] Use only local host IPv6 network address
        /// </summary>
        /// <remarks>
        /// Specifies whether the VDA uses only the local host IPv6 network address when registering with a Controller.
        /// </remarks>
        public System.Boolean OnlyUseIPv6ControllerRegistration
        {
            // Stored as an integer; any nonzero value means true.
            get { return FindSetting<System.Int32>("OnlyUseIPv6ControllerRegistration") != 0; }
        }

        /// <summary>
        /// [string] Controller registration IPv6 netmask
        /// </summary>
        /// <remarks>
        /// Specifies the IPv6 netmask that the VDA uses to select a local IPv6 network address when registering with a Controller.
        /// </remarks>
        public System.String ControllerRegistrationIPv6Netmask
        {
            get { return FindSetting<System.String>("ControllerRegistrationIPv6Netmask"); }
        }

        public System.String Controllers
        {
            get { return FindSetting<System.String>("Controllers"); }
        }

        public System.String ControllerSIDs
        {
            get { return FindSetting<System.String>("ControllerSIDs"); }
        }

        public System.Int32 ControllerRegistrationPort
        {
            // Read as a raw integer; no range check is made here.
            get { return FindSetting<System.Int32>("ControllerRegistrationPort"); }
        }

        /// <summary>
        /// [bool] CPU Usage Monitoring:Enable
        /// </summary>
        /// <remarks>
        /// Specifies whether any calculated CPU usage larger than the specified threshold will be considered as excessive..
        /// </remarks>
        public System.Boolean CPUUsageMonitoring_Enable
        {
            get { return FindSetting<System.Int32>("CPUUsageMonitoring_Enable") != 0; }
        }

        /// <summary>
        /// [uint32(int)] CPU Usage Monitoring:Threshold(1-100)
        /// </summary>
        /// <remarks>
        ///  [1 ~ 100]
        /// Specifies the percentage of CPU resources that a logged on session can consume before it's considered as excessive.
        /// </remarks>
        public System.Int32 CPUUsageMonitoring_Threshold
        {
            // The 1 to 100 range is not enforced here, so values outside it pass through
            // unchanged.
            get { return FindSetting<System.Int32>("CPUUsageMonitoring_Threshold"); }
        }

        /// <summary>
        /// [uint32(int)] CPU Usage Monitoring:Period(1-600)
        /// </summary>
        /// <remarks>
        ///  [1 ~ 600]
        /// Specifies the time in seconds that the percentage of CPU usage will be checked. Any CPU usage larger than the threshold over the specified period will be considered as excessive.
        /// </remarks>
        public System.Int32 CPUUsageMonitoring_Period
        {
            // Seconds, 1 to 600 per the policy; not checked here.
            get { return FindSetting<System.Int32>("CPUUsageMonitoring_Period"); }
        }

        /// <summary>
        /// [bool] ICA Latency Monitoring:Enable
        /// </summary>
        /// <remarks>
        /// Specifies whether any calucated ICA latency larger than the specified threshold will be considered as excessive.
        /// </remarks>
        public System.Boolean ICALatencyMonitoring_Enable
        {
            get { return FindSetting<System.Int32>("ICALatencyMonitoring_Enable") != 0; }
        }

        /// <summary>
        /// [uint32(int)] ICA Latency Monitoring:Threshold(1-5000)
        /// </summary>
        /// <remarks>
        ///  [1 ~ 5000]
        /// Specifies the ICA latency threshold in milliseconds above which the session is considered to have excessive latency.
        /// </remarks>
        public System.Int32 ICALatencyMonitoring_Threshold
        {
            // Milliseconds, 1 to 5000 per the policy; not checked here.
            get { return FindSetting<System.Int32>("ICALatencyMonitoring_Threshold"); }
        }

        /// <summary>
        /// [uint32(int)] ICA Latency Monitoring:Period(1-600)
        /// </summary>
        /// <remarks>
        ///  [1 ~ 600]
        /// Specifies the time in seconds that the ICA latency is checked. Any ICA latency larger than the threshold over the specified period will be considered as excessive.
        /// </remarks>
        public System.Int32 ICALatencyMonitoring_Period
        {
            get { return FindSetting<System.Int32>("ICALatencyMonitoring_Period"); }
        }

        /// <summary>
        /// [bool] Profile Load Time Monitoring:Enable
        /// </summary>
        /// <remarks>
        /// Specifies whether any profile load time longer than the specified threshold will be considered as excessive.
        /// </remarks>
        public System.Boolean ProfileLoadTimeMonitoring_Enable
        {
            get { return FindSetting<System.Int32>("ProfileLoadTimeMonitoring_Enable") != 0; }
        }

        /// <summary>
        /// [uint32(int)] Profile Load Time Monitoring:Threshold(1-36000)
        /// </summary>
        /// <remarks>
        ///  [1 ~ 36000]
        /// Specifies the profile load time threshold in seconds that when a session has an excessive logon time.
        /// </remarks>
        public System.Int32 ProfileLoadTimeMonitoring_Threshold
        {
            // Seconds, 1 to 36000 per the policy, so the upper limit is ten hours; not checked
            // here.
            get { return FindSetting<System.Int32>("ProfileLoadTimeMonitoring_Threshold"); }
        }
    }
}
