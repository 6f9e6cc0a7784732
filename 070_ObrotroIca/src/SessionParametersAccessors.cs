using System;
using Obrotro.GroupPolicy.Accessors;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.Ica
{
    /// <summary>
    /// Typed, read-only view of one session's values. All values come from the
    /// Software\Obrotro\Ica\Session registry base path, each loaded at load time. There are two
    /// ways to use it. The static Settings instance is created once through Initialize. Separate
    /// instances can be built with the public constructors, keyed by session id, session key, or
    /// explicit locking and caching modes.
    /// </summary>
    public class SessionParametersAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        /// <summary>
        /// Stays null until Initialize runs, so callers that read Settings before that get a
        /// NullReferenceException. It is only assigned inside Initialize, and only once.
        /// </summary>
        public static SessionParametersAccessors Settings { get; private set; }

        /// <summary>
        /// Creates the shared instance without prefetching. This is the same as Initialize(false).
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// Creates the shared Settings instance exactly once. With preload set to true, caching is
        /// switched to Prefetch before Init runs.
        /// </summary>
        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the instance. Callers may already hold
            // values read through the first instance, and replacing it would silently swap them.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("SessionParametersAccessors.Initialize called repeatedly");
            }
            // Settings is published before Init runs. If Init throws, Settings stays non-null and
            // is not fully loaded, and a retry then hits the repeated-call exception above.
            Settings = new SessionParametersAccessors();
            if (preload)
            {
                // This has to be assigned before Init, because it is Init that loads the settings.
                // Changing the caching mode after Init has no effect on the load that already
                // happened.
                Settings.Caching = CacheSetting.Prefetch;

            }
            Settings.Init();
        }

        /// <summary>
        /// Builds a standalone instance for one session id. It is independent of the shared
        /// Settings and never assigns it.
        /// </summary>
        public SessionParametersAccessors(int sessionId)
        {
            // The session must be set before Init so that Init resolves values for this session
            // and not the default one.
            this.ExplicitSession = sessionId;

            this.Init();
        }

        /// <summary>
        /// Builds a standalone instance for the session identified by this key, independent of the
        /// shared Settings.
        /// </summary>
        public SessionParametersAccessors(Guid sessionKey)
        {
            // As with the id constructor, the key has to be in place before Init reads anything.
            this.ExplicitSessionKey = sessionKey;

            this.Init();
        }

        /// <summary>
        /// Builds a standalone instance with explicit locking and caching modes. Both are assigned
        /// before Init so they apply to the initial load.
        /// </summary>
        public SessionParametersAccessors(Obrotro.GroupPolicy.Accessors.LockSetting locking, Obrotro.GroupPolicy.Accessors.CacheSetting caching)
        {
            this.Locking = locking;
            this.Caching = caching;

            this.Init();
        }

		/// <summary>
		/// Kept private so only Initialize uses it. It deliberately skips Init so that Initialize
		/// can set Caching first.
		/// </summary>
		private SessionParametersAccessors()
        { }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "SessionGUID", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string SessionGUID
        {
            get
            {
                return this.FindSetting<string>("SessionGUID");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ClientName
        {
            get
            {
                return this.FindSetting<string>("ClientName");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "DomainName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string DomainName
        {
            get
            {
                return this.FindSetting<string>("DomainName");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UserName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string UserName
        {
            get
            {
                return this.FindSetting<string>("UserName");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WorkDirectory", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string WorkDirectory
        {
            get
            {
                return this.FindSetting<string>("WorkDirectory");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "InitialProgram", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string InitialProgram
        {
            get
            {
                return this.FindSetting<string>("InitialProgram");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "DesktopName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string DesktopName
        {
            get
            {
                return this.FindSetting<string>("DesktopName");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientAddress", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ClientAddress
        {
            get
            {
                return this.FindSetting<string>("ClientAddress");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientDirectory", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ClientDirectory
        {
            get
            {
                return this.FindSetting<string>("ClientDirectory");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientLicense", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ClientLicense
        {
            get
            {
                return this.FindSetting<string>("ClientLicense");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientType", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ClientType
        {
            get
            {
                return this.FindSetting<string>("ClientType");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientVersion", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ClientVersion
        {
            get
            {
                return this.FindSetting<string>("ClientVersion");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AudioDriverName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string AudioDriverName
        {
            get
            {
                return this.FindSetting<string>("AudioDriverName");
            }
        }
        
        /// <summary>
        /// Stored as an integer. The getter treats any nonzero value as true, so 1, 2 and -1 all
        /// read as true.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "INetClient", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool InternetClient
        {
            get
            {
                return this.FindSetting<int>("InternetClient")!=0;
            }
        }
        
        /// <summary>
        /// The declared default is None, the first member of Encryption_Level, when no value is
        /// configured.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "EncryptionLevel", BasePath = @"Software\Obrotro\Ica\Session", Default = Ica.Encryption_Level.None)]
		public Encryption_Level EncryptionLevel
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Encryption_Level>("EncryptionLevel");
            }
        }
        
        /// <summary>
        /// The declared default is Undefined when no address family is recorded.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientAddressFamily", BasePath = @"Software\Obrotro\Ica\Session", Default = Obrotro.Ica.Ip_Address_Family.Undefined)]
		public Ip_Address_Family ClientAddressFamily
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Ip_Address_Family>("ClientAddressFamily");
            }
        }
        
        /// <summary>
        /// Vertical resolution. The declared default is 0, so a 0 means no value was supplied, not
        /// a real screen size. Check for it before dividing or scaling.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "VRes", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int VRes
        {
            get
            {
                return this.FindSetting<int>("VRes");
            }
        }
        
        /// <summary>
        /// Horizontal resolution. The declared default is 0, with the same caution as VRes before
        /// using it in arithmetic.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "HRes", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int HRes
        {
            get
            {
                return this.FindSetting<int>("HRes");
            }
        }
        
        /// <summary>
        /// Requested color depth. The declared default is 0. NegotiatedColorDepth below is a
        /// separate value and may differ.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ColorDepth", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int ColorDepth
        {
            get
            {
                return this.FindSetting<int>("ColorDepth");
            }
        }
        
        /// <summary>
        /// Color depth as negotiated, kept apart from ColorDepth. Both default to 0 when absent.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "NegotiatedColorDepth", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int NegotiatedColorDepth
        {
            get
            {
                return this.FindSetting<int>("NegotiatedColorDepth");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "SerialNumber", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int SerialNumber
        {
            get
            {
                return this.FindSetting<int>("SerialNumber");
            }
        }
        
        /// <summary>
        /// The declared default is Undefined when no protocol is recorded.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ProtocolType", BasePath = @"Software\Obrotro\Ica\Session", Default = Obrotro.Ica.Protocol.Undefined)]
		public Protocol ProtocolType
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Protocol>("ProtocolType");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientBuildNumber", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int ClientBuildNumber
        {
            get
            {
                return this.FindSetting<int>("ClientBuildNumber");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientHardwareId", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int ClientHardwareId
        {
            get
            {
                return this.FindSetting<int>("ClientHardwareId");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientProductId", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int ClientProductId
        {
            get
            {
                return this.FindSetting<int>("ClientProductId");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "OutBufCountHost", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int OutBufCountHost
        {
            get
            {
                return this.FindSetting<int>("OutBufCountHost");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "OutBufCountClient", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int OutBufCountClient
        {
            get
            {
                return this.FindSetting<int>("OutBufCountClient");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "OutBufLength", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int OutBufLength
        {
            get
            {
                return this.FindSetting<int>("OutBufLength");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "KeyboardLayout", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int KeyboardLayout
        {
            get
            {
                return this.FindSetting<int>("KeyboardLayout");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ClientCodePage", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int ClientCodePage
        {
            get
            {
                return this.FindSetting<int>("ClientCodePage");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UIModuleVersionH", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int UIModuleVersionH
        {
            get
            {
                return this.FindSetting<int>("UIModuleVersionH");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UIModuleFlags", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int UIModuleFlags
        {
            get
            {
                return this.FindSetting<int>("UIModuleFlags");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UIFontSmoothing", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int UIFontSmoothingType
        {
            get
            {
                return this.FindSetting<int>("UIFontSmoothingType");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UIPreferredIconBPP", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int UIPreferredIconBPP
        {
            get
            {
                return this.FindSetting<int>("UIPreferredIconBPP");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WDModuleVersionH", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int WDModuleVersionH
        {
            get
            {
                return this.FindSetting<int>("WDModuleVersionH");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WDICABUfferLength", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int WDICABUfferLength
        {
            get
            {
                return this.FindSetting<int>("WDICABUfferLength");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "PublishedName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string PublishedName
        {
            get
            {
                return this.FindSetting<string>("PublishedName");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "OEMID", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string OEMID
        {
            get
            {
                return this.FindSetting<string>("OEMID");
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value counts as a published application.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "fPublishedApp", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool IsPublishedApp
        {
            get
            {
                return this.FindSetting<int>("IsPublishedApp")!=0;
            }
        }
        
        /// <summary>
        /// The declared default is Ctx_Shadow_Disable, so an absent value reads as shadowing
        /// disabled.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UserShadowSettings", BasePath = @"Software\Obrotro\Ica\Session", Default = Ica.Enum_CTX_Shadow.Ctx_Shadow_Disable)]
		public Enum_CTX_Shadow UserShadowSettings
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Enum_CTX_Shadow>("UserShadowSettings");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WDName", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string WDName
        {
            get
            {
                return this.FindSetting<string>("WDName");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WdDLL", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string WdDLL
        {
            get
            {
                return this.FindSetting<string>("WdDLL");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WsxDLL", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string WsxDLL
        {
            get
            {
                return this.FindSetting<string>("WsxDLL");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "CfgDLL", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string CfgDLL
        {
            get
            {
                return this.FindSetting<string>("CfgDLL");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WdPrefix", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string WdPrefix
        {
            get
            {
                return this.FindSetting<string>("WdPrefix");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WdFlag", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int WdFlag
        {
            get
            {
                return this.FindSetting<int>("WdFlag");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WdInputBufferLength", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int WdInputBufferLength
        {
            get
            {
                return this.FindSetting<int>("WdInputBufferLength");
            }
        }
        
        /// <summary>
        /// The declared default is an empty array, so callers can enumerate it without a null check
        /// when nothing is configured.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AppNames", BasePath = @"Software\Obrotro\Ica\Session", Default = new string[]{})]
		public IEnumerable<string> AppNames
        {
            get
            {
                return this.FindSetting<IEnumerable<string>>("AppNames");
            }
        }
        
        /// <summary>
        /// An integer, not a bool, so values other than 0 and 1 reach the caller unchanged.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AGInUse", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int AGInUse
        {
            get
            {
                return this.FindSetting<int>("AGInUse");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AGFarm", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string AGFarm
        {
            get
            {
                return this.FindSetting<string>("AGFarm");
            }
        }
        
        /// <summary>
        /// The declared default is an empty array, as for AppNames.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AGTags", BasePath = @"Software\Obrotro\Ica\Session", Default = new string[]{})]
		public IEnumerable<string> AGTags
        {
            get
            {
                return this.FindSetting<IEnumerable<string>>("AGTags");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "SessionSharingKey", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string SessionSharingKey
        {
            get
            {
                return this.FindSetting<string>("SessionSharingKey");
            }
        }
        
        /// <summary>
        /// The declared default is NoApps, the first member of App_State.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AppState", BasePath = @"Software\Obrotro\Ica\Session", Default = Obrotro.Ica.App_State.NoApps)]
		public App_State AppState
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.App_State>("AppState");
            }
        }
        
        /// <summary>
        /// Returned as the raw string. Nothing here parses it as a time, so callers must parse it
        /// themselves and handle the empty default.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "AppStateChangeTime", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string AppStateChangeTime
        {
            get
            {
                return this.FindSetting<string>("AppStateChangeTime");
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value reads as true.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "WanScalersPresent", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool WanScalersPresent
        {
            get
            {
                return this.FindSetting<int>("WanScalersPresent")!=0;
            }
        }
        
        /// <summary>
        /// An integer rather than a bool. The raw value is passed through unchanged.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "SessionInPreLogoff", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int SessionInPreLogoff
        {
            get
            {
                return this.FindSetting<int>("SessionInPreLogoff");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "CtxSessionKey", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string GalretiaSessionKey
        {
            get
            {
                return this.FindSetting<string>("GalretiaSessionKey");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UserSid", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string UserSid
        {
            get
            {
                return this.FindSetting<string>("UserSid");
            }
        }
        
        /// <summary>
        /// Returned as the raw string, unparsed. The default is empty.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "UserLogonTime", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string UserLogonTime
        {
            get
            {
                return this.FindSetting<string>("UserLogonTime");
            }
        }
        
        /// <summary>
        /// The declared default is Undefined when no state is recorded.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "SessionState", BasePath = @"Software\Obrotro\Ica\Session", Default = Obrotro.Ica.Session_State.Undefined)]
		public Session_State SessionState
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Session_State>("SessionState");
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value reads as true. ConnectionMode gives the
        /// finer-grained broker mode.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "IsBrokered", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool IsBrokered
        {
            get
            {
                return this.FindSetting<int>("IsBrokered")!=0;
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "RDSCalId", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int RDSCalId
        {
            get
            {
                return this.FindSetting<int>("RDSCalId");
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ConnectedViaIpAddress", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string ConnectedViaIpAddress
        {
            get
            {
                return this.FindSetting<string>("ConnectedViaIpAddress");
            }
        }
        
        /// <summary>
        /// The declared default is Undefined, as for ClientAddressFamily.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ConnectedViaIpAddressFamily", BasePath = @"Software\Obrotro\Ica\Session", Default = Obrotro.Ica.Ip_Address_Family.Undefined)]
		public Ip_Address_Family ConnectedViaIpAddressFamily
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Ip_Address_Family>("ConnectedViaIpAddressFamily");
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value reads as true.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "IsPassThrough", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool IsPassThrough
        {
            get
            {
                return this.FindSetting<int>("IsPassThrough")!=0;
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value reads as true.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "IsAnonymousSession", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool IsAnonymousSession
        {
            get
            {
                return this.FindSetting<int>("IsAnonymousSession")!=0;
            }
        }
        
        /// <summary>
        /// The declared default is Undefined, the first member of Connection_Mode.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ConnectionMode", BasePath = @"Software\Obrotro\Ica\Session", Default = Obrotro.Ica.Connection_Mode.Undefined)]
		public Connection_Mode ConnectionMode
        {
            get
            {
                return this.FindSetting<Obrotro.Ica.Connection_Mode>("ConnectionMode");
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value reads as true.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "SessionToLingerAfterLastApp", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool SessionToLingerAfterLastApp
        {
            get
            {
                return this.FindSetting<int>("SessionToLingerAfterLastApp")!=0;
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "LegacySessionId", BasePath = @"Software\Obrotro\Ica\Session", Default = "")]
		public string LegacySessionId
        {
            get
            {
                return this.FindSetting<string>("LegacySessionId");
            }
        }
        
        /// <summary>
        /// Read as an integer. Any nonzero value reads as true.
        /// </summary>
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "IsNsapAllowed", BasePath = @"Software\Obrotro\Ica\Session", Default = false)]
		public bool IsNsapAllowed
        {
            get
            {
                return this.FindSetting<int>("IsNsapAllowed")!=0;
            }
        }
        
        [Obrotro.GroupPolicy.Accessors.PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.LoadTime, Path = @"", Value = "ConnectionId", BasePath = @"Software\Obrotro\Ica\Session", Default = 0)]
		public int ConnectionId
        {
            get
            {
                return this.FindSetting<int>("ConnectionId");
            }
        }
	}
}
