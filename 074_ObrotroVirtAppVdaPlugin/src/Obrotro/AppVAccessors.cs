using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro
{
    /// <summary>
    /// Stores all the policy setting value in buckets and accessors to extract these values.
    /// </summary>
    public class AppVAccessors : GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Private so the shared Settings store can only be created through Initialize.
        /// </summary>
        private AppVAccessors()
        {
        }

        /// <summary>
        /// Action required to initialize the accessor
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// Action required to initialize the accessor
        /// </summary>
        public static void Initialize(bool preload)
        {
            // Initialize may run only once per process; a second call throws instead of replacing
            // a store that other components already hold.
            if (Settings != null)
            {
                throw new InvalidOperationException("AppVAccessors.Initialize called repeatedly");
            }

            // Settings is assigned before Init runs, so anything reached from Init that reads
            // Settings sees this instance.
            Settings = new AppVAccessors();

            if (preload)
            {
                // Caching has to be set before Init so the initial-load strategy applies to the
                // first read.
                Settings.Caching = GroupPolicy.Accessors.CacheSetting.LoadInitial;
            }

            Settings.Init();
        }

        /// <summary>
        /// Instantiates an instance of the global settings store
        /// </summary>
        /// <param name="sessionId">The current session ID</param>
        public AppVAccessors(int sessionId)
        {
            // The session must be set before Init so the settings resolve for that session.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Instantiates an instance of the global settings store
        /// </summary>
        /// <param name="sessionKey">The current session instance key</param>
        public AppVAccessors(Guid sessionKey)
        {
            // The session key must be set before Init for the same reason.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Instantiates an instance to the global settings store
        /// </summary>
        /// <param name="locking">Specifies the type of locking required</param>
        /// <param name="caching">Specifies the caching strategy to be used</param>
        public AppVAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are set before Init so the first load already uses them.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// The static setting store available to all components (headers, parsers and handlers).
        /// </summary>
        public static AppVAccessors Settings
        {
            get; private set;
        }

        /// <summary>
        /// AppvServers
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "AppV", Value = "AppVServers", Default = new[] { "" })]
        public IEnumerable<string> AppVServers
        {
            // UpdatePublishingServer parses each entry as two ';'-separated fields, optionally
            // carrying '+'-separated settings.
            get { return FindSetting<IEnumerable<string>>("AppVServers"); }
        }

        /// <summary>
        /// ApplicationStartDetails
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "AppLibrary", Value = "ApplicationStartDetails", Default = new[] { "" })]
        public IEnumerable<string> ApplicationStartDetails
        {
            // Each entry goes to AddClientPackages, which skips empty entries; a non-empty entry
            // needs at least one ';'.
            get { return FindSetting<IEnumerable<string>>("ApplicationStartDetails"); }
        }

        /// <summary>
        /// IsolationGroup
        /// </summary>
        [PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "AppLibrary", Value = "IsolationGroup", Default = new[] { "" })]
        public IEnumerable<string> IsolationGroup
        {
            get { return FindSetting<IEnumerable<string>>("IsolationGroup"); }
        }
    }
}
