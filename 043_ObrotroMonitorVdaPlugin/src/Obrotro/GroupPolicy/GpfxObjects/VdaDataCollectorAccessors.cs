namespace Obrotro.GroupPolicy.GpfxObjects
{
    using System;
    using System.Collections.Generic;
    using Obrotro.GroupPolicy.Accessors;

    /// <summary>
    /// VDA Data Collector
    /// </summary>
    public class VdaDataCollectorAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Get the Singleton object
        /// </summary>
        public static VdaDataCollectorAccessors Settings { get; private set; }

        /// <summary>
        /// Initialize the singleton
        /// </summary>
        public static void Initialize()
        {
            // Shorthand for the non-preloading path; like the overload it calls, it throws if the
            // singleton already exists.
            Initialize(false);
        }

        /// <summary>
        /// Initialize the singleton
        /// </summary>
        /// <param name="preload">preload</param>
        public static void Initialize(bool preload)
        {
            // The singleton may be created only once per process; a second call throws instead of
            // silently replacing the instance other code already holds.
            if (Settings != null)
            {
                throw new InvalidOperationException("VdaDataCollectorAccessors.Initialize called repeatedly");
            }
            // Settings is assigned before Init runs, so the Caching value below can be set on the
            // instance before Init reads it.
            Settings = new VdaDataCollectorAccessors();
            if (preload)
            {
                // Caching must be chosen before Init, which is why it is set here and not after.
                Settings.Caching = CacheSetting.PreLoad;
            }
            Settings.Init();
        }

        /// <summary>
        /// Initializes a new instance of the VdaDataCollectorAccessors class
        /// With an explicit session
        /// </summary>
        /// <param name="sessionId">Session</param>
        public VdaDataCollectorAccessors(int sessionId)
        {
            // The session is set before Init so that Init sees the explicit session rather than
            // the default one.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the VdaDataCollectorAccessors class
        /// With an explicit session, by key
        /// </summary>
        /// <param name="sessionKey">SessionKey</param>
        public VdaDataCollectorAccessors(Guid sessionKey)
        {
            // Same ordering rule as the session id constructor: the key must be set before Init.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the VdaDataCollectorAccessors class
        /// And specify explicit lock/cache behaviour
        /// </summary>
        /// <param name="locking">Lock behaviour</param>
        /// <param name="caching">Cache behaviour</param>
        public VdaDataCollectorAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are set before Init, which runs last.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Only the static Initialize uses this constructor; it leaves Init to the caller so
        /// preload can be set first.
        /// </summary>
        private VdaDataCollectorAccessors()
        {
        }

        /// <summary>
        /// Gets a value indicating whether VdcPolicyEnable
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\VdcFeatureToggle", Value = "VdcPolicyEnable", Phase = Phase.Logon, Default = false)]
        public bool VdcPolicyEnable
        {
            // The value is read as an int and any nonzero value means enabled, so 1, 2 or -1 all
            // give true.
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value ConfigVersion
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\ConfigVersion", Value = "ConfigVersion", Phase = Phase.Logon, Default = "")]
        public string ConfigVersion
        {
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value ConfigDataSize
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection", Value = "ConfigDataSize", Phase = Phase.Logon, Default = 0)]
        public int ConfigDataSize
        {
            // With no value configured this returns the declared default of 0.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value MaxThreads
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection", Value = "MaxThreads", Phase = Phase.Logon, Default = 5)]
        public int MaxThreads
        {
            // Default 5 applies when the value is absent.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value StaticDataBatchSize
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection", Value = "StaticDataBatchSize", Phase = Phase.Logon, Default = 1)]
        public int StaticDataBatchSize
        {
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value PayloadChunkSizeKB
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection", Value = "PayloadChunkSizeKB", Phase = Phase.Logon, Default = 5)]
        public int PayloadChunkSizeKB
        {
            // The name and default give 5 KB per chunk when the value is not set.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value OperationType_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "OperationType", Phase = Phase.Logon, Default = EnumOperationType.Timer)]
        public EnumOperationType OperationType_LoopIndex_
        {
            // "_LoopIndex_" in the path stands for one numbered subkey under Config; the getter
            // itself shows no index argument.
            get { return this.FindSetting<EnumOperationType>(); }
        }

        /// <summary>
        /// Gets a value CollectionInterval_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "CollectionInterval", Phase = Phase.Logon, Default = 30)]
        public int CollectionInterval_LoopIndex_
        {
            // Default 30 when unset.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value PushInterval_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "PushInterval", Phase = Phase.Logon, Default = 300)]
        public int PushInterval_LoopIndex_
        {
            // Default 300 when unset; with the default collection interval of 30 that is ten
            // collections per push.
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value EventType_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "EventType", Phase = Phase.Logon, Default = EnumEventType.None)]
        public EnumEventType EventType_LoopIndex_
        {
            get { return this.FindSetting<EnumEventType>(); }
        }

        /// <summary>
        /// Gets a value ClassName_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "ClassName", Phase = Phase.Logon, Default = "")]
        public string ClassName_LoopIndex_
        {
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value ClassId_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "ClassId", Phase = Phase.Logon, Default = 0)]
        public int ClassId_LoopIndex_
        {
            get { return this.FindSetting<int>(); }
        }

        /// <summary>
        /// Gets a value Aggregate_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "Aggregate", Phase = Phase.Logon, Default = false)]
        public bool Aggregate_LoopIndex_
        {
            // Stored as an int; nonzero means aggregate.
            get { return this.FindSetting<int>() != 0; }
        }

        /// <summary>
        /// Gets a value NameSpace_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "NameSpace", Phase = Phase.Logon, Default = "")]
        public string NameSpace_LoopIndex_
        {
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value QueryCondition_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "QueryCondition", Phase = Phase.Logon, Default = "")]
        public string QueryCondition_LoopIndex_
        {
            get { return this.FindSetting<string>(); }
        }

        /// <summary>
        /// Gets a value Properties_LoopIndex_
        /// </summary>
        [PolicySetting(Path = @"VdaDataCollection\Config\_LoopIndex_", Value = "Properties", Phase = Phase.Logon, Default = new string[] { })]
        public IEnumerable<string> Properties_LoopIndex_
        {
            // The default is an empty array, so an unset value yields an empty sequence.
            get { return this.FindSetting<IEnumerable<string>>(); }
        }
    }
}
