#pragma warning disable 1591

using System;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Members have no explicit values, so they take 0 to 3 in declaration order, matching the
    /// inline comments; inserting or reordering a member would shift the number each later name
    /// maps to.
    /// </summary>
    public enum EnumHDXFlashLoadManagement
    {
        Unconfigured    /* 0 */,
        SmallContent    /* 1 */,
        SmallContentWRedirection    /* 2 */,
        NoServerSide    /* 3 */
    }

    /// <summary>
    /// Numbered implicitly from 0, so Unconfigured is 0 and CFCR is 3; the position of each member
    /// is what ties it to a stored number.
    /// </summary>
    public enum EnumVideoLoadManagement
    {
        Unconfigured    /* 0 */,
        SFSR    /* 1 */,
        SFCR    /* 2 */,
        CFCR    /* 3 */
    }

    /// <summary>
    /// Implicit numbering puts Unconfigured at 0 and the five quality levels at 1 to 5 in the order
    /// written, so P1080 is 1 and P240 is 5.
    /// </summary>
    public enum EnumTranscodingVideoQuality
    {
        Unconfigured    /* 0 */,
        P1080   /* 1 */,
        P720    /* 2 */,
        P480    /* 3 */,
        P380    /* 4 */,
        P240    /* 5 */
    }

    /// <summary>
    /// Values are assigned explicitly, so reordering these members does not change which number
    /// each name stands for.
    /// </summary>
    public enum EnumSoundQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    /// <summary>
    /// Explicit values keep Disable at 0, Enable at 1 and Block at 2 regardless of declaration
    /// order.
    /// </summary>
    public enum EnumFlashBehavior
    {
        Disable = 0,
        Enable = 1,
        Block = 2,
    }

    /// <summary>
    /// Wrapper class to get values of the policies under Machine \ Policies \ Administrative Templates \ Obrotro Components \ Multimedia
    /// </summary>
    public class MultiMediaAccessors : Accessors.PolicySettingsBase
    {
        #region Static Wrapper
        /// <summary>
        /// Stays null until the static Initialize runs; the private setter means only Initialize
        /// can assign it, so readers must call Initialize first or get a null reference.
        /// </summary>
        public static MultiMediaAccessors Settings { get; private set; }

        /// <summary>
        /// Delegates with preload set to false, so the Caching setting is left as the base class
        /// sets it.
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the instance that earlier readers of
            // Settings already hold.
            if (Settings != null)
            {
                throw new InvalidOperationException("MultiMediaAccessors.Initialize called repeatedly");
            }
            Settings = new MultiMediaAccessors();
            // Caching has to be set before Init runs, so that Init works with the Preload setting
            // rather than the default one.
            if (preload) Settings.Caching = CacheSetting.Preload;
            Settings.Init();
        }
        #endregion

        // For per-session instances

        public MultiMediaAccessors(int sessionId)
        {
            // The session number is stored before Init so that Init runs against this explicit
            // session.
            ExplicitSession = sessionId;
            Init();
        }

        public MultiMediaAccessors(Guid sessionKey)
        {
            // As with the numeric session, the key is set first so Init sees it.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public MultiMediaAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both settings are applied before Init, so this instance is initialized with the
            // caller's locking and caching choices.
            Locking = locking;
            Caching = caching;
            Init();
        }

        // For static wrapper class

        MultiMediaAccessors()
        {
        }

        /// <summary>
        /// The attribute binds the property to the stored value SoundQuality under
        /// MultimediaPolicies, with EnumSoundQuality.High, numerically 2, as the declared default.
        /// </summary>
        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "SoundQuality",
            Default = EnumSoundQuality.High)]
        public EnumSoundQuality SoundQuality
        {
            get
            {
                // The generic argument picks the type FindSetting returns, here the
                // EnumSoundQuality enum directly rather than a raw integer.
                return FindSetting<EnumSoundQuality>("SoundQuality");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "AllowMicrophoneRedir",
            Default = true)]
        public bool AllowMicrophoneRedir
        {
            get
            {
                // Any nonzero stored integer gives true and only zero gives false; for example a
                // stored 1 or -1 both read as enabled.
                return FindSetting<int>("AllowMicrophoneRedir") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "EnableAudioPlugNPlay",
            Default = true)]
        public bool EnableAudioPlugNPlay
        {
            get
            {
                // Same zero test as the other flags, so only a stored zero turns this setting off.
                return FindSetting<int>("EnableAudioPlugNPlay") != 0;
            }
        }

        /// <summary>
        /// Unlike the settings above, this one is marked with the Startup phase rather than
        /// PerUser.
        /// </summary>
        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "EnableRAVE",
            Default = true)]
        public bool EnableRAVE
        {
            get
            {
                return FindSetting<int>("EnableRAVE") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "RAVEBufferSize",
            Default = 5)]
        public int RAVEBufferSize
        {
            get
            {
                // The integer is passed back as stored, with no clamping or range check here; the
                // declared default is 5.
                return FindSetting<int>("RAVEBufferSize");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "UseDefaultBufferSize",
            Default = false)]
        public bool UseDefaultBufferSize
        {
            get
            {
                // The declared default is false, so this flag is off unless a nonzero value is
                // stored.
                return FindSetting<int>("UseDefaultBufferSize") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "EnableConferencing",
            Default = true)]
        public bool EnableConferencing
        {
            get
            {
                return FindSetting<int>("EnableConferencing") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "EnableCSF",
            Default = true)]
        public bool EnableCSF
        {
            get
            {
                // Read the same way as the other startup flags, as an integer tested against zero.
                return FindSetting<int>("EnableCSF") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashEnable",
            Default = true)]
        public bool HDXFlashEnable
        {
            get
            {
                // Nonzero means enabled; the declared default is true.
                return FindSetting<int>("HDXFlashEnable") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashLoadManagement",
            Default = EnumHDXFlashLoadManagement.Unconfigured)]
        public EnumHDXFlashLoadManagement HDXFlashLoadManagement
        {
            get
            {
                // Returned as the enum type; the declared default is Unconfigured, which is 0.
                return FindSetting<EnumHDXFlashLoadManagement>("HDXFlashLoadManagement");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashLoadManagementErrorSwf",
            Default = @"http://domainName.tld/samplePath/error.swf")]
        public string HDXFlashLoadManagementErrorSwf
        {
            get
            {
                // The string comes back exactly as FindSetting yields it, with no parsing or
                // validation here.
                return FindSetting<string>("HDXFlashLoadManagementErrorSwf");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashDefaultBehavior",
            Default = EnumFlashBehavior.Enable)]
        public EnumFlashBehavior HDXFlashDefaultBehavior
        {
            get
            {
                // Defaults to EnumFlashBehavior.Enable, numerically 1.
                return FindSetting<EnumFlashBehavior>("HDXFlashDefaultBehavior");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashBackwardsCompatibility",
            Default = true)]
        public bool HDXFlashBackwardsCompatibility
        {
            get
            {
                // Another zero-versus-nonzero flag, declared with a default of true.
                return FindSetting<int>("HDXFlashBackwardsCompatibility") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashEnableLogging",
            Default = true)]
        public bool HDXFlashEnableLogging
        {
            get
            {
                // Same flag pattern as the other Flash settings, with a declared default of true.
                return FindSetting<int>("HDXFlashEnableLogging") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashLatencyThreshold",
            Default = 30)]
        public int HDXFlashLatencyThreshold
        {
            get
            {
                // Returned unchecked as a plain integer; the declared default is 30.
                return FindSetting<int>("HDXFlashLatencyThreshold");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashPerURLBlacklist",
            Default = new string[] {})]
        public System.Collections.Generic.IEnumerable<string> HDXFlashUrlCompatibilityList
        {
            get
            {
                // The attribute declares an empty string array as the default, and the sequence is
                // returned without copying or filtering here.
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("HDXFlashUrlCompatibilityList");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashServerSideContentFetchingWhitelist",
            Default = new string[] {})]
        public System.Collections.Generic.IEnumerable<string> HDXFlashServerSideContentFetchingWhitelist
        {
            get
            {
                // Like the other list settings, the sequence is passed through unchanged from
                // FindSetting.
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("HDXFlashServerSideContentFetchingWhitelist");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashPerURLColorList",
            Default = new string[] {})]
        public System.Collections.Generic.IEnumerable<string> HDXFlashUrlColorList
        {
            get
            {
                // Another list setting passed straight through, with an empty array declared as
                // its default.
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("HDXFlashUrlColorList");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "HDXFlashIntelligentFallback",
            Default = true)]
        public bool HDXFlashIntelligentFallback
        {
            get
            {
                // A zero-versus-nonzero flag with a declared default of true.
                return FindSetting<int>("HDXFlashIntelligentFallback") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "AllowRtpAudio",
            Default = true)]
        public bool AllowRtpAudio
        {
            get
            {
                // A per-user flag read as an integer; nonzero means enabled.
                return FindSetting<int>("AllowRtpAudio") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "RtpAudioPortRange",
            Default = "16500,16509")]
        public string RtpAudioPortRange
        {
            get
            {
                // The value is returned unparsed, so splitting it is up to the caller; the
                // declared default holds two comma-separated numbers, 16500 and 16509.
                return FindSetting<string>("RtpAudioPortRange");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "UDPAudioOnServer",
            Default = true)]
        public bool UDPAudioOnServer
        {
            get
            {
                // A startup-phase flag with a declared default of true.
                return FindSetting<int>("UDPAudioOnServer") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "AllowMultimediaOptimization",
            Default = true)]
        public bool AllowMultimediaOptimization
        {
            get
            {
                // A per-user flag whose declared default is true.
                return FindSetting<int>("AllowMultimediaOptimization") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "UseGPUForMultimediaOptimization",
            Default = false)]
        public bool UseGPUForMultimediaOptimization
        {
            get
            {
                // The declared default is false, so this stays off unless a nonzero value is
                // stored.
                return FindSetting<int>("UseGPUForMultimediaOptimization") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "VideoQuality",
            Default = EnumTranscodingVideoQuality.Unconfigured)]
        public EnumTranscodingVideoQuality VideoQuality
        {
            get
            {
                // The declared default is Unconfigured, which is 0; any other value picks one of
                // the five levels.
                return FindSetting<EnumTranscodingVideoQuality>("VideoQuality");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "VideoLoadManagement",
            Default = EnumVideoLoadManagement.Unconfigured)]
        public EnumVideoLoadManagement VideoLoadManagement
        {
            get
            {
                // Returned as the enum; the declared default is Unconfigured, which is 0.
                return FindSetting<EnumVideoLoadManagement>("VideoLoadManagement");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "HTML5VideoRedirection",
            Default = false)]
        public bool HTML5VideoRedirection
        {
            get
            {
                // A startup flag with a declared default of false.
                return FindSetting<int>("HTML5VideoRedirection") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Startup,
            Path = @"MultimediaPolicies",
            Value = "WebBrowserRedirection",
            Default = true)]
        public bool WebBrowserRedirection
        {
            get
            {
                // A startup flag with a declared default of true.
                return FindSetting<int>("WebBrowserRedirection") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "WebBrowserRedirectionProxyAuth",
            Default = false)]
        public bool WebBrowserRedirectionProxyAuth
        {
            get
            {
                // A per-user flag with a declared default of false.
                return FindSetting<int>("WebBrowserRedirectionProxyAuth") != 0;
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "WebBrowserRedirectionProxy",
            Default = "")]
        public string WebBrowserRedirectionProxy
        {
            get
            {
                return FindSetting<string>("WebBrowserRedirectionProxy");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "WebBrowserRedirectionAcl",
            Default = new string[] { @"https://www.youtube.com/*", "" } )]
        public System.Collections.Generic.IEnumerable<string> WebBrowserRedirectionAcl
        {
            get
            {
                // The declared default array has two entries, and this getter hands the sequence
                // back without removing or changing any of them.
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("WebBrowserRedirectionAcl");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "WebBrowserRedirectionBlacklist",
            Default = new string[] {} )]
        public System.Collections.Generic.IEnumerable<string> WebBrowserRedirectionBlacklist
        {
            get
            {
                // Passed through from FindSetting; the declared default is an empty array.
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("WebBrowserRedirectionBlacklist");
            }
        }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.PerUser,
            Path = @"MultimediaPolicies",
            Value = "WebBrowserRedirectionAuthenticationSites",
            Default = new string[] {} )]
        public System.Collections.Generic.IEnumerable<string> WebBrowserRedirectionAuthenticationSites
        {
            get
            {
                // Same pass-through as the other list settings, with an empty array as the
                // declared default.
                return FindSetting<System.Collections.Generic.IEnumerable<string>>("WebBrowserRedirectionAuthenticationSites");
            }
        }

        [PolicySetting(
           Phase = PolicySettingsBase.Phase.PerUser,
           Path = @"MultimediaPolicies",
           Value = "TeamsRedirection",
           Default = true)]
        public bool MSTeamsRedirection
        {
            get
            {
                // The stored integer is compared with zero like every other flag, so any nonzero
                // value enables it.
                return FindSetting<int>("MSTeamsRedirection") != 0;
            }
        }
    }
}
#pragma warning restore 1591
