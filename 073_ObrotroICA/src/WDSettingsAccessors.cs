/*
 * Exposes a fixed set of named session settings as read-only typed properties on a
 * PolicySettingsBase subclass. The code can be used as one shared instance, built once through
 * Initialize and read through Settings, or as separate instances made with a public constructor.
 * Every property getter calls the inherited FindSetting with the wanted type and passes no name.
 * The PolicySetting attribute on each property is what links it to a value under the WDSettings
 * path and gives its default.
 */
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    public class WDSettingsAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Stays null until Initialize runs, and only Initialize can set it. Code that reads
        /// Settings before then gets null.
        /// </summary>
        public static WDSettingsAccessors Settings { get; private set; }
        /// <summary>
        /// Gives the same result as calling Initialize(false), so caching is left at whatever the
        /// base class starts with.
        /// </summary>
        public static void Initialize() { Initialize(preload: false); }
        /// <summary>
        /// Builds the shared instance and stores it in Settings before it is fully set up. Caching
        /// is then adjusted, and Init runs last.
        /// </summary>
        public static void Initialize(bool preload)
        {
            // Allows one call per process. A second call throws, even when the earlier call used a
            // different preload value.
            if (Settings != null) throw new System.InvalidOperationException("WDSettingsAccessors.Initialize called repeatedly");
            // Uses the private constructor, which does not call Init. That lets Caching be changed
            // below before initialisation.
            Settings = new WDSettingsAccessors();
            if (preload)
            {
                // Caching has to be set before Init on the next line, so that Init runs with
                // caching already enabled.
                Settings.Caching = CacheSetting.Enabled;
            }
            // Runs for both preload values. It is the only Init call on the shared instance.
            Settings.Init();
        }

        /// <summary>
        /// Makes a separate instance tied to one session number rather than the shared one.
        /// ExplicitSession is assigned before Init so that Init sees it.
        /// </summary>
        public WDSettingsAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Like the session-number constructor, but it picks the session by a Guid key. The key is
        /// set before Init.
        /// </summary>
        public WDSettingsAccessors(System.Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Lets the caller choose both locking and caching for a separate instance. Both are
        /// assigned before Init, the same order that Initialize follows.
        /// </summary>
        public WDSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Private and does not call Init. Only Initialize uses it, and Initialize calls Init
        /// itself.
        /// </summary>
        WDSettingsAccessors() { }

        /// <summary>
        /// Boolean settings here are read as an int and compared with zero. Any nonzero value, such
        /// as 2, gives true, and only 0 gives false.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "IMEFileRemap", Default = true)]
        public bool IMEFileRemap { get { return FindSetting<int>() != 0; } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "ModifyUnicodeKeyboard", Default = true)]
        public bool ModifyUnicodeKeyboard { get { return FindSetting<int>() != 0; } }
        /// <summary>
        /// Plain integer settings pass the value from FindSetting&lt;int&gt; through unchanged. No
        /// range is checked here.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "UnicodeInjectionFlags", Default = 0)]
        public int UnicodeInjectionFlags { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "ReducerOverrideMask", Default = 7)]
        public int ReducerOverrideMask { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "CookieMaxSize", Default = 2040)]
        public int CookieMaxSize { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "CookieQueryTimeout", Default = 10)]
        public int CookieQueryTimeout { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "MaxLargeLVBMemSize", Default = 0)]
        public int MaxLargeLVBMemSize { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "MaxLargeLVBMemNum", Default = 0)]
        public int MaxLargeLVBMemNum { get { return FindSetting<int>(); } }
        /// <summary>
        /// Each default entry has a channel name, sometimes padded with spaces, then a comma and a
        /// priority digit from 0 to 3. The list ends with an empty entry, and readers of this
        /// sequence get that entry along with the others.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "VirtualChannelPriority", Default = new string[] {
            @"CTXCAM ,0", // HDWEBCAM (WEBCAM) VC
            @"CTXTW  ,1", // TWI_VC_NAME_RTL Vital = 1
            @"CTXTWI,1",// TWI_VC_NAME_RTL_TWI Vital = 1
            @"CTXLIC,1", // LICENSING_VIRTUAL_CHANNEL_NAME Vital = 1, NOTE: always set to 3 in WinFrame
            @"CTXVFM,1", // HDVFM_VC_NAME Vital = 1
            @"CTXPN  ,1", // HDPNBR_VC_NAME Vital = 1
            @"CTXD3D,1", // HDD3D_VC_NAME Vital = 1
            @"CTXSBR,1", // HDSBR_VC_NAME Vital = 1
            @"CTXSCRD,1", // CLIENTCARD_VC_NAME Vital = 1
            @"CTXCTL ,1", // HDCONTROL_VC_NAME Vital = 1
            @"CTXEUEM,1", // HDEUEM_VC_NAME Vital = 1
            @"CTXMOB,1", // MOBILITY_VC_NAME Vital = 1
            @"CTXSENS,1", // HDSENSORPKT_VC_NAME Vital = 1
            @"CTXMTCH,1", // HDMULTITOUCH_VC_NAME Vital = 1
            @"CTXIME ,1", // HDIME_VC_NAME Vital = 1
            @"CTXCLIP,2", // HRCLIP_VC_NAME Vital = 0
            @"CTXCDM ,2", // CDMVIRTUALCHANNEL_NAME Vital = 0
            @"CTXGDT ,2", // HDGDT_VC_NAME Vital = 0
            @"CTXTWN ,2", // TWN_VC_NAME_RTL Vital = 0
            @"CTXMM  ,2", // MMVIRTUALCHANNEL_NAME Vital = 0
            @"CTXFLSH,2", // FLASH_VC_NAME Vital = 0
            @"CTXGUSB,2", // HDGENUSB_VC_NAME Vital = 0
            @"CTXCCM ,3", // CCM_VC_NAME Vital = 0
            @"CTXCM,3", // Controls cursor motion
            @"CTXLPT1,3", // Controls LPT1
            @"CTXLPT2,3", // Controls LPT2
            @"CTXCOM1,3", // Controls COM1
            @"CTXCOM2,3", // Controls COM2
            @"CTXCPM ,3", // CPMVIRTUALCHANNEL_NAME Vital = 0
            @"OEMOEM ,3", // OEM reserved VC1
            @"OEMOEM2,3", // OEM reserved VC2
	        @"" })]
        public System.Collections.Generic.IEnumerable<string> VirtualChannelPriority { get { return FindSetting<System.Collections.Generic.IEnumerable<string>>(); } }
        /// <summary>
        /// Defaults to an empty array, so a caller that enumerates it with no stored value gets no
        /// entries.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "VirtualChannelBuffering", Default = new string[] { })]
        public System.Collections.Generic.IEnumerable<string> VirtualChannelBuffering { get { return FindSetting<System.Collections.Generic.IEnumerable<string>>(); } }
        /// <summary>
        /// The three flow-control timeouts all default to -1.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "TWFlowCtrlTimeout", Default = -1)]
        public int TWFlowCtrlTimeout { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "CDMFlowCtrlTimeout", Default = -1)]
        public int CDMFlowCtrlTimeout { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "CPMFlowCtrlTimeout", Default = -1)]
        public int CPMFlowCtrlTimeout { get { return FindSetting<int>(); } }
        /// <summary>
        /// Uses the same "name,number" string form as the priority list. Its default has a single
        /// channel entry with -1, followed by an empty entry.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "VirtualChannelBandwidthCap", Default = new string[]{ "CTXCPM,-1", "" })]
        public System.Collections.Generic.IEnumerable<string> VirtualChannelBandwidthCap { get { return FindSetting<System.Collections.Generic.IEnumerable<string>>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "SessionBandwidthCap", Default = -1)]
        public int SessionBandwidthCap { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "LineLoadingPercent", Default = 0)]
        public int LineLoadingPercent { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "MaxICAPacketLength", Default = 0)]
        public int MaxICAPacketLength { get { return FindSetting<int>(); } }
        /// <summary>
        /// Read as an int like the other boolean settings, so any stored nonzero number turns it
        /// on.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "CongestionMonitoring", Default = false)]
        public bool CongestionMonitoring { get { return FindSetting<int>() != 0; } }
        /// <summary>
        /// String settings return whatever FindSetting&lt;string&gt; yields. Their defaults are
        /// bare names with no file extension.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "ReducerDLL", Default = @"IcaReduc")]
        public string ReducerDLL { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "V3MediumThresholdKbitsPerSec", Default = 0)]
        public int V3MediumThresholdKbitsPerSec { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "V3HeavyThresholdKbitsPerSec", Default = 0)]
        public int V3HeavyThresholdKbitsPerSec { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "ActiveLatencyPeriodInSeconds", Default = 0)]
        public int ActiveLatencyPeriodInSeconds { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "DriveOptimizeDisable", Default = 0)]
        public int DriveOptimizeDisable { get { return FindSetting<int>(); } }
        /// <summary>
        /// The default is 500, and the name gives milliseconds as the unit.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "DirectoryCachingTimeoutInMs", Default = 500)]
        public int DirectoryCachingTimeoutInMs { get { return FindSetting<int>(); } }
        /// <summary>
        /// The click stop threshold defaults to 100 and the start threshold defaults to 500, so
        /// with default values stop is the lower of the two.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "MouseClickStopThreshold", Default = 100)]
        public int MouseClickStopThreshold { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "MouseClickStartThreshold", Default = 500)]
        public int MouseClickStartThreshold { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "EnableMouseFeedback", Default = 1)]
        public int EnableMouseFeedback { get { return FindSetting<int>(); } }
        /// <summary>
        /// The four frame timings come in review/buildup pairs. In both pairs the default buildup
        /// is three times the review time: 15 and 45, then 30 and 90.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "ShortFrameReviewTime", Default = 15)]
        public int ShortFrameReviewTime { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "ShortFrameBuildupTime", Default = 45)]
        public int ShortFrameBuildupTime { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "LongFrameReviewTime", Default = 30)]
        public int LongFrameReviewTime { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "LongFrameBuildupTime", Default = 90)]
        public int LongFrameBuildupTime { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "CredentialsQueryTimeout", Default = 10)]
        public int CredentialsQueryTimeout { get { return FindSetting<int>(); } }
        /// <summary>
        /// Unlike every other property in this class, this attribute also sets a BasePath, so its
        /// value is found under a different root from the rest.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, BasePath = @"Software\Obrotro\Ica\Session", Path = @"WDSettings", Value = "WDName", Default = "Obrotro ICA 3.0")]
        public string WDName { get { return FindSetting<string>(); } }
        /// <summary>
        /// WdDLL, WdFlag and WdPrefix together describe one component. The flag's default is a
        /// plain integer and is not checked here.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "WdDLL", Default = @"wdica")]
        public string WdDLL { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "WdFlag", Default = 14)]
        public int WdFlag { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "WdPrefix", Default = "ica")]
        public string WdPrefix { get { return FindSetting<string>(); } }
        /// <summary>
        /// Each of tcp, pdcrypt1 and PDRFrame has four settings: Name, Class, DLL and Flag. Adding
        /// a further component means adding all four in the same pattern.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PicaTdTcpPdName", Default = "tcp")]
        public string PicaTdTcpPdName { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PicaTdTcpPdClass", Default = 2)]
        public int PicaTdTcpPdClass { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PicaTdTcpPdDLL", Default = @"picatdtcp")]
        public string PicaTdTcpPdDLL { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PicaTdTcpPdFlag", Default = 78)]
        public int PicaTdTcpPdFlag { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDCrypt1PdName", Default = "pdcrypt1")]
        public string PDCrypt1PdName { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDCrypt1PdClass", Default = 11)]
        public int PDCrypt1PdClass { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDCrypt1PdDLL", Default = @"pdcrypt1")]
        public string PDCrypt1PdDLL { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDCrypt1PdFlag", Default = 0)]
        public int PDCrypt1PdFlag { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDRFramePdName", Default = "PDRFrame")]
        public string PDRFramePdName { get { return FindSetting<string>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDRFramePdClass", Default = 9)]
        public int PDRFramePdClass { get { return FindSetting<int>(); } }
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDRFramePdDLL", Default = @"pdrframe")]
        public string PDRFramePdDLL { get { return FindSetting<string>(); } }
        /// <summary>
        /// The last Flag setting, read like the other integers. Its default is 6.
        /// </summary>
        [PolicySetting(Phase = Phase.Application, Path = @"WDSettings", Value = "PDRFramePdFlag", Default = 6)]
        public int PDRFramePdFlag { get { return FindSetting<int>(); } }
        
    }
}
