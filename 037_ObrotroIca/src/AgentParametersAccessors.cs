/*
 * Exposes four boolean trace switches read from integer policy settings, where any nonzero value
 * counts as on. One shared instance is created through the static Initialize overloads, and a
 * second call throws. The public constructors instead build separate instances bound to a session
 * id, a session key, or chosen locking and caching modes, and each sets its field before calling
 * Init.
 */
namespace Obrotro.Ica
{
    using System;
    using Obrotro.GroupPolicy.Accessors;

    public class AgentParametersAccessors : PolicySettingsBase
    {
        public static void Initialize ()
        {
            AgentParametersAccessors.Initialize(false);
        }

        public static void Initialize (bool preload)
        {
            // Settings holds the shared instance, so it is set only once.
            if (Settings != null)
            {
                throw new InvalidOperationException("AgentParametersAccessors.Initialize called repeatedly");
            }
            Settings = new AgentParametersAccessors();
            if (preload)
            {
                // Caching is set before Init runs, so Init sees the preload choice.
                Settings.Caching = CacheSetting.CacheOnly;
            }
            Settings.Init();
        }

        public AgentParametersAccessors (int sessionId)
        {
            this.ExplicitSession = sessionId;
            this.Init();
        }

        public AgentParametersAccessors (Guid sessionKey)
        {
            this.ExplicitSessionKey = sessionKey;
            this.Init();
        }

        public AgentParametersAccessors (LockSetting locking, CacheSetting caching)
        {
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        /// <summary>
        /// Skips Init so that Initialize can adjust Caching before calling it.
        /// </summary>
        private AgentParametersAccessors ()
        {
        }

        public Boolean TraceSessionParameters
        {
            get
            {
                // A stored 2 gives true, and 0 gives false.
                return this.FindSetting<Int32>("TraceSessionParameters") != 0;
            }
        }

        public Boolean TraceLoadBalancingGroupPolicy
        {
            get
            {
                return this.FindSetting<Int32>("TraceLoadBalancingGroupPolicy") != 0;
            }
        }

        public Boolean TraceLoadBalancing
        {
            get
            {
                return this.FindSetting<Int32>("TraceLoadBalancing") != 0;
            }
        }

        public Boolean TraceNotifications
        {
            get
            {
                return this.FindSetting<Int32>("TraceNotifications") != 0;
            }
        }
    }
}
