/*
 * Exposes a fixed set of virtual-channel, drive-mapping, clipboard, USB, file-transfer and
 * bandwidth policy values as typed read-only properties on a PolicySettingsBase subclass. Each
 * property has a PolicySetting attribute giving its path, value name, phase and default, and its
 * getter calls the base FindSetting with the type it wants back. Callers either use the static
 * Settings instance, which Initialize creates once, or build their own instance for a session id,
 * a session key, or a locking and caching pair. Flag settings are fetched as integers and turned
 * into bools, so any non-zero stored value counts as enabled.
 */
using Obrotro.GroupPolicy.Accessors;
using System.Collections.Generic;
using static Obrotro.GroupPolicy.Accessors.PolicySettingsBase;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// The public constructors call Init straight away; the private one leaves that step to
    /// Initialize, so the caching mode can be set before Init runs.
    /// </summary>
    public class VirtualChannelAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Shared instance. It stays null until Initialize runs, only this class can set it, and
        /// nothing in this class ever clears it.
        /// </summary>
        public static VirtualChannelAccessors Settings { get; private set; }

        /// <summary>
        /// Same as Initialize(false), so the shared instance keeps whatever caching mode the base
        /// class starts with.
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the shared instance, so whichever caller
            // runs Initialize first decides whether preloading is on.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("VirtualChannelAccessors.Initialize called repeatedly");
            }
            // Settings is assigned before Init runs, so if Init throws, the property stays set and
            // any later call hits the exception above.
            Settings = new VirtualChannelAccessors();
            if (preload)
            {
                // Caching is set before Init, in the same order the constructors use: options
                // first, then Init.
                Settings.Caching = CacheSetting.Preload;
            }
            Settings.Init();
        }

        /// <summary>
        /// Builds a separate instance bound to one session id. It leaves the static Settings alone,
        /// so several such instances can exist next to the shared one.
        /// </summary>
        public VirtualChannelAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Like the session-id constructor, but the instance is bound to a Guid session key
        /// instead.
        /// </summary>
        public VirtualChannelAccessors(System.Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Lets a caller choose both locking and caching for a standalone instance. Unlike
        /// Initialize(true), which can only select Preload, this accepts any CacheSetting value.
        /// </summary>
        public VirtualChannelAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Does not call Init, so an instance made here is only complete once Initialize has
        /// finished its setup.
        /// </summary>
        private VirtualChannelAccessors()
        { }

        /// <summary>
        /// Bandwidth limits come in pairs, a plain value and a Percent value, each an int
        /// defaulting to 0; the pattern repeats through LimitRAVEBwPercent.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "LimitOverallBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitOverallBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitPrinterBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitPrinterBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitPrinterBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitPrinterBwPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitCdmBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitCdmBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitCdmBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitCdmBwPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitLptBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitLptBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitLptBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitLptBwPercent => base.FindSetting<int>();

        /// <summary>
        /// The property is spelled LimitComBw but the value name is LimitComBW, so a search by one
        /// spelling misses the other.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "LimitComBW", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitComBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitComBWPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitComBWPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitClipbdBW", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitClipbdBW => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitClipbdBWPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitClipbdBWPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitAudioBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitAudioBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitAudioBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitAudioBwPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitTwainBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitTwainBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitTwainBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitTwainBwPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitUSBBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitUSBBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitUSBBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitUSBBwPercent => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitRAVEBw", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitRAVEBw => base.FindSetting<int>();

        [PolicySetting(Path = "VCPolicies", Value = "LimitRAVEBwPercent", Phase = Phase.ConnectionInit, Default = 0)]
        public int LimitRAVEBwPercent => base.FindSetting<int>();

        /// <summary>
        /// Flags are fetched as int and compared with 0: a stored 1 gives true, 0 gives false, and
        /// any other number, such as 2, also gives true.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "AllowAudioRedirection", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowAudioRedirection => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "AllowComPortRedirection", Phase = Phase.ConnectionInit, Default = false)]
        public bool AllowComPortRedirection => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "AllowDriveRedir", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowDriveRedir => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "AllowLptPortRedirection", Phase = Phase.ConnectionInit, Default = false)]
        public bool AllowLptPortRedirection => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "AllowPrinterRedir", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowPrinterRedir => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "AllowClipboardRedir", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowClipboardRedir => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "ReadonlyClipboard", Phase = Phase.ConnectionInit, Default = false)]
        public bool ReadonlyClipboard => base.FindSetting<int>() != 0;

        /// <summary>
        /// The property name AllowUSBSupport differs from the value name it reads, AllowUSBRedir.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "AllowUSBRedir", Phase = Phase.ConnectionInit, Default = false)]
        public bool AllowUSBSupport => base.FindSetting<int>() != 0;

        /// <summary>
        /// List settings default to an empty array rather than null.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "USBDeviceRules", Phase = Phase.ConnectionInit, Default = new string[] { })]
        public IEnumerable<string> USBDeviceRules => base.FindSetting<IEnumerable<string>>();

        /// <summary>
        /// Read from the IO path, not from VCPolicies like its neighbours.
        /// </summary>
        [PolicySetting(Path = "IO", Value = "AllowPNPRedirection", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowPNPRedirection => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "AllowBidirectionalContentRedirection", Phase = Phase.ConnectionInit, Default = false)]
        public bool AllowBidirectionalContentRedirection => base.FindSetting<int>() != 0;

        /// <summary>
        /// These URL settings are single strings with an empty default, unlike the blacklist and
        /// whitelist further down, which are string sequences.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "VDAURLs", Phase = Phase.ConnectionInit, Default = "")]
        public string VDAURLs => base.FindSetting<string>();

        [PolicySetting(Path = "VCPolicies", Value = "ClientURLs", Phase = Phase.ConnectionInit, Default = "")]
        public string ClientURLs => base.FindSetting<string>();

        /// <summary>
        /// One of seven settings in this class tagged Phase.Startup instead of
        /// Phase.ConnectionInit; the others are URLRedirectionBlackList, URLRedirectionWhiteList,
        /// LogoffCheckerStartupDelay, ApplicationLaunchWaitTimeout, MultiStreamAssignment and
        /// VirtualChannelWhiteList.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "AllowLocalAppAccess", Phase = Phase.Startup, Default = false)]
        public bool AllowLocalAppAccess => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "URLRedirectionBlackList", Phase = Phase.Startup, Default = new string[] { })]
        public IEnumerable<string> URLRedirectionBlackList => base.FindSetting<IEnumerable<string>>();

        /// <summary>
        /// Calls FindSetting without the base qualifier; because this class declares no FindSetting
        /// of its own, the call reaches the same base method.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "URLRedirectionWhiteList", Phase = Phase.Startup, Default = new string[] { })]
        public IEnumerable<string> URLRedirectionWhiteList => FindSetting<IEnumerable<string>>();

        /// <summary>
        /// Each Restrict flag is followed by its allowed-format list; by default the flag is off
        /// and the list is empty.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "RestrictSessionClipboardWrite", Phase = Phase.ConnectionInit, Default = false)]
        public bool RestrictSessionClipboardWrite => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "SessionClipboardWriteAllowedFormats", Phase = Phase.ConnectionInit, Default = new string[] { })]
        public IEnumerable<string> SessionClipboardWriteAllowedFormats => base.FindSetting<IEnumerable<string>>();

        [PolicySetting(Path = "VCPolicies", Value = "RestrictClientClipboardWrite", Phase = Phase.ConnectionInit, Default = false)]
        public bool RestrictClientClipboardWrite => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "VCPolicies", Value = "ClientClipboardWriteAllowedFormats", Phase = Phase.ConnectionInit, Default = new string[] { })]
        public IEnumerable<string> ClientClipboardWriteAllowedFormats => base.FindSetting<IEnumerable<string>>();

        [PolicySetting(Path = "VCPolicies", Value = "ClientUsbDeviceOptimizationRules", Phase = Phase.ConnectionInit, Default = new string[] { })]
        public IEnumerable<string> ClientUsbDeviceOptimizationRules => base.FindSetting<IEnumerable<string>>();

        [PolicySetting(Path = "IO", Value = "AutoConnectClientComPorts", Phase = Phase.ConnectionInit, Default = false)]
        public bool AutoConnectClientComPorts => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "IO", Value = "AutoConnectClientLptPorts", Phase = Phase.ConnectionInit, Default = false)]
        public bool AutoConnectClientLptPorts => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "IO", Value = "TryMapToClientDriveLetter", Phase = Phase.ConnectionInit, Default = false)]
        public bool TryMapToClientDriveLetter => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "IO", Value = "AllowFileTransfer", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowFileTransfer => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "IO", Value = "AllowFileUpload", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowFileUpload => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "IO", Value = "AllowFileDownload", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowFileDownload => base.FindSetting<int>() != 0;

        /// <summary>
        /// Drive-type flags under CdmPolicies. All of them default to true except UseAsyncWrites
        /// and ReadOnlyMappedDrive, which default to false.
        /// </summary>
        [PolicySetting(Path = "CdmPolicies", Value = "AutoConnectDrives", Phase = Phase.ConnectionInit, Default = true)]
        public bool AutoConnectDrives => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "AllowCdromDrives", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowCdromDrives => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "AllowFixedDrives", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowFixedDrives => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "AllowFloppyDrives", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowFloppyDrives => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "AllowNetworkDrives", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowNetworkDrives => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "AllowRemoveableDrives", Phase = Phase.ConnectionInit, Default = true)]
        public bool AllowRemoveableDrives => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "UseAsyncWrites", Phase = Phase.ConnectionInit, Default = false)]
        public bool UseAsyncWrites => base.FindSetting<int>() != 0;

        [PolicySetting(Path = "CdmPolicies", Value = "ReadOnlyMappedDrive", Phase = Phase.ConnectionInit, Default = false)]
        public bool ReadOnlyMappedDrive => base.FindSetting<int>() != 0;

        /// <summary>
        /// Fetched directly as the enum type rather than through an int, with AllUpdatesAllowed (3)
        /// as the default.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "ClipboardSelectionUpdateMode", Phase = Phase.ConnectionInit, Default = SelectionUpdateModeEnum.AllUpdatesAllowed)]
        public SelectionUpdateModeEnum ClipboardSelectionUpdateMode => base.FindSetting<SelectionUpdateModeEnum>();

        [PolicySetting(Path = "VCPolicies", Value = "PrimarySelectionUpdateMode", Phase = Phase.ConnectionInit, Default = SelectionUpdateModeEnum.AllUpdatesAllowed)]
        public SelectionUpdateModeEnum PrimarySelectionUpdateMode => base.FindSetting<SelectionUpdateModeEnum>();

        /// <summary>
        /// The only setting in this class read from the MultimediaPolicies path; it defaults to 5.
        /// </summary>
        [PolicySetting(Path = "MultimediaPolicies", Value = "MaxSpeexQuality", Phase = Phase.ConnectionInit, Default = 5)]
        public int MaxSpeexQuality => base.FindSetting<int>();

        /// <summary>
        /// The value name carries an InSeconds suffix that the property name drops; the default is
        /// 0.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "LogoffCheckerStartupDelayInSeconds", Phase = Phase.Startup, Default = 0)]
        public int LogoffCheckerStartupDelay => base.FindSetting<int>();

        /// <summary>
        /// The default of 60000 works out to 60 seconds.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "ApplicationLaunchWaitTimeoutMS", Phase = Phase.Startup, Default = 60000)] // milliseconds
        public int ApplicationLaunchWaitTimeout => base.FindSetting<int>();

        /// <summary>
        /// The default is a single string of name,number pairs, each ended by a semicolon, with
        /// padding spaces inside some names. The getter returns the raw string and does not split
        /// it.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "MultiStreamAssignment", Phase = Phase.Startup, Default = "CTXCAM ,0;CTXEUEM,1;CTXCTL ,1;CTXIME ,1;CTXLIC,1;CTXMTOP,1;CTXMOB,1;CTXMTCH,1;CTXTWI,1;CTXSENS,1;CTXSCRD,1;CTXTW  ,1;CTXCSB,2;CTXCDM ,2;CTXCLIP,2;CTXFILE,2;CTXGDT ,2;CTXPFWD,2;CTXMM  ,2;CTXTUI,2;CTXTWN ,2;CTXGUSB,2;CTXZLFK,2;CTXZLC ,2;CTXCCM ,3;CTXCPM ,3;CTXCOM1,3;CTXCOM2,3;CTXLPT1,3;CTXLPT2,3;")]
        public string MultiStreamAssignment => base.FindSetting<string>();

        /// <summary>
        /// The default holds two entries, so even when nothing is configured the sequence is not
        /// empty, and a caller that checks for emptiness will not see the default as absent.
        /// </summary>
        [PolicySetting(Path = "VCPolicies", Value = "VirtualChannelWhiteList", Phase = Phase.Startup, Default = new string[] { "=disabled=", "" })]
        public IEnumerable<string> VirtualChannelWhiteList => base.FindSetting<IEnumerable<string>>();
    }

    /// <summary>
    /// Each member has an explicit number from 0 to 3, so reordering the members leaves every value
    /// unchanged.
    /// </summary>
    public enum SelectionUpdateModeEnum
    {
        AllUpdatesDenied        = 0,
        UpdateToClientDenied    = 1,
        UpdateToHostDenied      = 2,
        AllUpdatesAllowed       = 3
    }
}
