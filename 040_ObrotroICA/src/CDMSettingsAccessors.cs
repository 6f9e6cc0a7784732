/*
 * Exposes the CDMSettings policy values as typed properties, built on PolicySettingsBase. A
 * process-wide instance is created once through Initialize and then read through Settings. Callers
 * that need a specific session, session key, or locking and caching mode construct their own
 * instance instead. Every public constructor sets its options before calling Init. Each property
 * asks FindSetting for the value named in its attribute, and the flag properties turn a stored
 * integer into a bool.
 */
namespace Obrotro.ICA
{
    using System;

    using Obrotro.GroupPolicy.Accessors;

    public class CDMSettingsAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Null until Initialize runs, and only Initialize can assign it because the setter is
        /// private.
        /// </summary>
        public static CDMSettingsAccessors Settings { get; private set; }

        /// <summary>
        /// Same as Initialize(false): no preloading, and the same one-call rule applies.
        /// </summary>
        public static void Initialize() {
            Initialize(false);
        }

        /// <summary>
        /// A second call throws InvalidOperationException, even if it passes a different preload
        /// value.
        /// </summary>
        public static void Initialize(Boolean preload) {
            if (Settings != null) {
                throw new InvalidOperationException("CDMSettingsAccessors.Initialize called repeatedly");
            }

            // Settings is assigned before Init runs, so if Init throws, Settings stays set and any
            // later Initialize call still throws.
            Settings = new CDMSettingsAccessors();

            // Caching is set between construction and Init so that the preload choice is already
            // in place when Init runs.
            if (preload) {
                Settings.Caching = CacheSetting.Preload;
            }

            Settings.Init();
        }

        /// <summary>
        /// Constructor CDMSettingsAccessors with explicit session ID.
        /// </summary>
        /// <param name="sessionId">session ID.</param>
        public CDMSettingsAccessors(int sessionId)
        {
            // The session is stored before Init so that Init runs with this session rather than
            // the default.
            this.ExplicitSession = sessionId;
            this.Init();
        }

        /// <summary>
        /// Constructor CDMSettingsAccessors with explicit session key.
        /// </summary>
        /// <param name="sessionKey">session key.</param>
        public CDMSettingsAccessors(Guid sessionKey)
        {
            // As with the session ID, the key is set first so Init sees it.
            this.ExplicitSessionKey = sessionKey;
            this.Init();
        }

        /// <summary>
        /// Constructor CDMSettingsAccessors with explicit locking and caching settings.
        /// </summary>
        /// <param name="locking"> locking setting.</param>
        /// <param name="caching">caching setting.</param>
        public CDMSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both settings are assigned before Init, which is the same order Initialize uses for
            // Caching.
            this.Locking = locking;
            this.Caching = caching;
            this.Init();
        }

        /// <summary>
        /// Unlike the public constructors, this one does not call Init, so Initialize can adjust
        /// Caching before initializing.
        /// </summary>
        private CDMSettingsAccessors () {
        }

        /// <summary>
        /// Gets RequestTimeout.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "RequestTimeout", Default = 60)]
        public int RequestTimeout
        {
            get   {
                // The name passed to FindSetting must match the attribute's Value string exactly;
                // renaming only one of them breaks the link between the property and its policy
                // entry.
                return this.FindSetting<int>("RequestTimeout");
            }
        }

        /// <summary>
        /// Gets MaxNetCmds.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "MaxNetCmds", Default = 16)]
        public int MaxNetCmds
        {
            get   {
                // Like every getter here, this reads the value through FindSetting under the same
                // name given in the attribute's Value.
                return this.FindSetting<int>("MaxNetCmds");
            }
        }

        /// <summary>
        /// Gets CacheTimeout.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "CacheTimeout", Default = 60)]
        public int CacheTimeout
        {
            get   {
                return this.FindSetting<int>("CacheTimeout");
            }
        }

        /// <summary>
        /// Gets DirCacheTimeout.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "DirCacheTimeout", Default = 30)]
        public int DirCacheTimeout
        {
            get   {
                return this.FindSetting<int>("DirCacheTimeout");
            }
        }

        /// <summary>
        /// Gets RemovableCacheTimeout.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "RemovableCacheTimeout", Default = 10)]
        public int RemovableCacheTimeout
        {
            get   {
                return this.FindSetting<int>("RemovableCacheTimeout");
            }
        }

        /// <summary>
        /// Gets CacheSize.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "CacheSize", Default = 1024)]
        public int CacheSize
        {
            get   {
                return this.FindSetting<int>("CacheSize");
            }
        }

        /// <summary>
        /// Gets CacheFlags.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "CacheFlags", Default = 0)]
        public int CacheFlags
        {
            get   {
                // Returned as the raw integer, with no interpretation of individual bits.
                return this.FindSetting<int>("CacheFlags");
            }
        }

        /// <summary>
        /// Gets ExecuteFromMappedDrive.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "ExecuteFromMappedDrive", Default = false)]
        public bool ExecuteFromMappedDrive
        {
            get   {
                // The value is read as an int and compared with zero, so 0 gives false and any
                // nonzero value, such as 1 or 2, gives true.
                return this.FindSetting<int>("ExecuteFromMappedDrive") != 0;
            }
        }

        /// <summary>
        /// Gets DisableAsyncRead.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "DisableAsyncRead", Default = false)]
        public bool DisableAsyncRead
        {
            get   {
                // Uses the same int-to-bool rule as ExecuteFromMappedDrive.
                return this.FindSetting<int>("DisableAsyncRead") != 0;
            }
        }

        /// <summary>
        /// Gets DisableAsyncWrite.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "DisableAsyncWrite", Default = false)]
        public bool DisableAsyncWrite
        {
            get   {
                // Uses the same nonzero test; a stored value of 0 means asynchronous writes stay
                // allowed.
                return this.FindSetting<int>("DisableAsyncWrite") != 0;
            }
        }

        /// <summary>
        /// Gets ClientPrinterDisableMappingAtLogon.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "ClientPrinterDisableMappingAtLogon", Default = false)]
        public bool ClientPrinterDisableMappingAtLogon
        {
            get   {
                // Read as an int like the other flags; only 0 yields false.
                return this.FindSetting<int>("ClientPrinterDisableMappingAtLogon") != 0;
            }
        }

        /// <summary>
        /// Gets PreferClientFloppy.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.Run, Path = "CDMSettings", Value = "PreferClientFloppy", Default = false)]
        public bool PreferClientFloppy
        {
            get   {
                // Same conversion as the other flags; the attribute's Default is false.
                return this.FindSetting<int>("PreferClientFloppy") != 0;
            }
        }
    }
}
