namespace Obrotro.RalveVan
{
    using System;
    using Obrotro.GroupPolicy.Accessors;

    /// <summary>
    /// Virtual Desktop Agent
    /// </summary>
    public class VirtualDesktopAgentAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Get the Singleton object
        /// </summary>
        public static VirtualDesktopAgentAccessors Settings { get; private set; }

        /// <summary>
        /// Initialize the singleton
        /// </summary>
        public static void Initialize()
        {
            // Shorthand for the non-preloading path; it throws if the singleton already exists.
            Initialize(false);
        }

        /// <summary>
        /// Initialize the singleton
        /// </summary>
        /// <param name="preload">preload</param>
        public static void Initialize(bool preload)
        {
            // The singleton may be created only once; a repeated call throws instead of replacing
            // the instance other callers hold.
            if (Settings != null)
            {
                throw new InvalidOperationException("VirtualDesktopAgentAccessors.Initialize called repeatedly");
            }
            // Settings is assigned before Init, so Caching can still be changed before Init reads
            // it.
            Settings = new VirtualDesktopAgentAccessors();
            if (preload)
            {
                // PreLoad must be set before Init to take effect.
                Settings.Caching = CacheSetting.PreLoad;
            }
            Settings.Init();
        }

        /// <summary>
        /// Initializes a new instance of the VirtualDesktopAgentAccessors class
        /// With an explicit session
        /// </summary>
        /// <param name="sessionId">Session</param>
        public VirtualDesktopAgentAccessors(int sessionId)
        {
            // Session id before Init, so Init binds to that session.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the VirtualDesktopAgentAccessors class
        /// With an explicit session, by key
        /// </summary>
        /// <param name="sessionKey">SessionKey</param>
        public VirtualDesktopAgentAccessors(Guid sessionKey)
        {
            // Session key before Init, as with the session id constructor.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the VirtualDesktopAgentAccessors class
        /// And specify explicit lock/cache behaviour
        /// </summary>
        /// <param name="locking">Lock behaviour</param>
        /// <param name="caching">Cache behaviour</param>
        public VirtualDesktopAgentAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both behaviours are set before Init, which runs last.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Only Initialize uses this constructor; it defers Init so the caller can set caching
        /// first.
        /// </summary>
        private VirtualDesktopAgentAccessors()
        {
        }

        /// <summary>
        /// Gets a value SiteGUID
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "FarmGUID", Phase = Phase.Logon, Default = "")]
        public string SiteGUID
        {
            // The property name differs from the stored value name; the registry value read is
            // FarmGUID.
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value OnlyUseIPv6ControllerRegistration
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "OnlyUseIPv6ControllerRegistration", Phase = Phase.Logon, Default = false)]
        public bool OnlyUseIPv6ControllerRegistration
        {
            // Stored as an int; nonzero means only IPv6 registration is used.
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value ControllerRegistrationIPv6Netmask
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "ControllerRegistrationIPv6Netmask", Phase = Phase.Logon, Default = "")]
        public string ControllerRegistrationIPv6Netmask
        {
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value Controllers
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "ListOfDDCs", Phase = Phase.Logon, Default = "")]
        public string Controllers
        {
            // The property is named Controllers but reads the ListOfDDCs value as one raw string;
            // this getter does no splitting.
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value ControllerSIDs
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "ListOfSIDs", Phase = Phase.Logon, Default = "")]
        public string ControllerSIDs
        {
            // Reads ListOfSIDs as one raw string.
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value ControllerRegistrationPort
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "ControllerRegistrarPort", Phase = Phase.Logon, Default = 80)]
        public int ControllerRegistrationPort
        {
            // The property name differs from the stored value name ControllerRegistrarPort;
            // default 80 when unset.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value EnableAutoUpdateOfControllers
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent", Value = "EnableAutoUpdateOfControllers", Phase = Phase.Logon, Default = true)]
        public bool EnableAutoUpdateOfControllers
        {
            // Default true, so auto-update stays on unless a zero is stored.
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value CPUUsageMonitoring_Enable
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "CPU_Enable", Phase = Phase.Logon, Default = true)]
        public bool CPUUsageMonitoring_Enable
        {
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value CPUUsageMonitoring_Threshold
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "CPU_ThresholdPercent", Phase = Phase.Logon, Default = 95)]
        public int CPUUsageMonitoring_Threshold
        {
            // A percentage threshold, default 95.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value CPUUsageMonitoring_Period
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "CPU_PeriodSeconds", Phase = Phase.Logon, Default = 60)]
        public int CPUUsageMonitoring_Period
        {
            // A period in seconds, default 60.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value ICALatencyMonitoring_Enable
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "ICALatency_Enable", Phase = Phase.Session, Default = true)]
        public bool ICALatencyMonitoring_Enable
        {
            // Session phase, unlike the CPU settings, which are read at logon.
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value ICALatencyMonitoring_Threshold
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "ICALatency_ThresholdMs", Phase = Phase.Session, Default = 200)]
        public int ICALatencyMonitoring_Threshold
        {
            // Default 200 ms threshold.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value ICALatencyMonitoring_Period
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "ICALatency_PeriodSeconds", Phase = Phase.Session, Default = 30)]
        public int ICALatencyMonitoring_Period
        {
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value ProfileLoadTimeMonitoring_Enable
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "UPMLogonTime_Enable", Phase = Phase.Session, Default = true)]
        public bool ProfileLoadTimeMonitoring_Enable
        {
            // The stored value name is UPMLogonTime_Enable while the property is
            // ProfileLoadTimeMonitoring_Enable.
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value ProfileLoadTimeMonitoring_Threshold
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Conditions", Value = "UPMLogonTime_ThresholdSec", Phase = Phase.Session, Default = 60)]
        public int ProfileLoadTimeMonitoring_Threshold
        {
            // A threshold in seconds, default 60.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value EnableResourceMonitoring
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Monitoring", Value = "EnableResourceMonitoring", Phase = Phase.Logon, Default = true)]
        public bool EnableResourceMonitoring
        {
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value EnableProcessMonitoring
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Monitoring", Value = "EnableProcessMonitoring", Phase = Phase.Logon, Default = false)]
        public bool EnableProcessMonitoring
        {
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value EnableAppFailureMonitoring
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Monitoring", Value = "EnableAppFailureMonitoring", Phase = Phase.Logon, Default = 3)]
        public int EnableAppFailureMonitoring
        {
            // Despite the Enable name this is an int, not a bool, with default 3; callers get the
            // raw number.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value EnableWorkstationVDAFaultMonitoring
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Monitoring", Value = "EnableWorkstationVDAFaultMonitoring", Phase = Phase.Logon, Default = false)]
        public bool EnableWorkstationVDAFaultMonitoring
        {
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value AppFailureExclusionList
        /// </summary>
        [PolicySetting(Path = @"VirtualDesktopAgent\Monitoring", Value = "AppFailureExclusionList", Phase = Phase.Logon, Default = "")]
        public string AppFailureExclusionList
        {
            // Returned as one raw string; this getter does no splitting.
            get { return this.FindSetting<string>(); }
        }
    }
}
