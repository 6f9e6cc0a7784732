/*
 * Reads Thinwire graphics session diagnostics from the memory block that GfxCommonSharedMemory
 * exposes through pBuffer, and publishes them with the session's group policy values through a
 * VirtualChannel object. ThinwireSharedMemory declares structs that mirror the native layout, and
 * GetData marshals the header and one session record into managed ThinwireSessionInfo and
 * ThinwireCapabilities objects. The Thinwire constructor runs Init, then Policy.Load, then
 * Component.Load (the last only when Present), and a failure in one step does not stop the later
 * ones. Component.Load attaches, reads, always detaches, and then reads the GPU list, and Active
 * is computed from the resulting SessionInfo.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Obrotro.Diagnostics;
using Obrotro.Utils.Diagnostics;
using System.Runtime.InteropServices;


namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Typed reader for the Thinwire diagnostic block: the base constructor receives the block
    /// name, Attach and Detach bracket access, and GetData parses pBuffer in between.
    /// </summary>
    public class ThinwireSharedMemory : GfxCommonSharedMemory
    {
        [DllImport("coredll.dll", EntryPoint = "GetLastError", SetLastError = true)]
        static extern int GetLastError();

        private const int STATE_LENGTH = 20;
        /// <summary>
        /// Length of the per-monitor fixed buffers in TWMONITOR_DPI_SUPPORT; TWMONITOR_LAYOUT
        /// spells out nine Monitor and nine WorkArea rectangles by hand, so changing this count
        /// means changing those fields too.
        /// </summary>
        private const int TWMAX_MONITORS = 9;

        // CTXTW_CMD_GET_SESSION_DATA - GET session-specific graphics data
        [ComVisible(false)]
        public struct CTXTHINWIRE_SESSION_PROPERTIES
        {
            /// <summary>
            /// Field order, types and sizes must match the native record exactly, because
            /// PtrToStructure reads sequentially with natural-alignment padding; one wrong field
            /// shifts every field after it.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            /// <summary>
            /// Enum fields marshal as their underlying 4-byte int, so the native side must write
            /// 32-bit values here.
            /// </summary>
            public VideoCodecUse VideoCodecUse;
            public VideoCodecColorspace VideoCodecColorspace;
            public OptionalFeature VideoCodecTextOptimization;
            public OptionalFeature AvoidCacheCommands;
            public OptionalFeature ScreenToScreenCopies;
            public OptionalFeature SmallFrame;
            public byte ColorDepth;
            public OptionalFeature JpegSubsampling;
            public byte MinFps;
            public byte MaxFps;
            public VisualQuality MinVisualQuality;
            public VisualQuality MaxVisualQuality;
            public uint Fps;
            public OptionalFeature LossTolerantMode;

            public TWCAPABILITIES Capabilities;

            /// <summary>
            /// Count of meaningful entries in Monitor; the marshalled array is always
            /// FixedMaxMonitors long whatever this says.
            /// </summary>
            public UInt32 NumMonitors;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = FixedMaxMonitors)]
            public GfxMonitor[] Monitor;

        }

        public enum VideoCodecUse
        {
            None,
            FullScreen,
            ForActivlyChangingRegions
        }

        public enum VisualQuality
        {
            Low,
            Medium,
            High,
            Lossless
        }

        public enum VideoCodecColorspace
        {
            NotApplicable,
            Yuv420,
            Yuv444,
        }

        /// <summary>
        /// Explicit or implicit values (0, 1, 2) must equal the native numbers, since raw integers
        /// are cast straight to these enums; an unknown number stays an unnamed enum value whose
        /// ToString gives its digits.
        /// </summary>
        public enum OptionalFeature
        {
            NotApplicable = 0,
            Enabled,
            Disabled
        }

        /// <summary>
        /// Nested capability structs are embedded inline, so their sizes add directly to this
        /// struct's size and offsets.
        /// </summary>
        public struct TWCAPABILITIES
        {
            public TWOSS_SUPPORT OssSupport;
            /// <summary>
            /// No MarshalAs here, but bool fields in marshalled structs default to the 4-byte Win32
            /// BOOL, so the layout matches the attributed flags; the same holds for the
            /// unattributed Enabled flags below.
            /// </summary>
            public bool PalNoRedraw;
            public TWSSB_SUPPORT SsbSupport;
            public uint SupportedCodecs;
            public TWCOMPRESSION_THRESHOLD_SUPPORT CompressionThresholdSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool EndOfFrameSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ThinwireReducerSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool CapabilitiesUpdateSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool SpeedBrowseResizeImageSupport;
            public TWLVB_CHECK_SUPPORT LvbCheckSupport;
            public TWMONITOR_LAYOUT MonitorLayout;
            [MarshalAs(UnmanagedType.Bool)]
            public bool SegmentDrawingSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool HotBitmapCacheFixSupport;
            public TWFRAME_METRICS FrameMetrics;
            [MarshalAs(UnmanagedType.Bool)]
            public bool UseUniversalCacheHandles;
            public uint ModeUpdateStyle;
            public uint GdiPlusSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool AtomicFrameSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool H264DisplayChangeSupport;
            public TWPROFILE_SUPPORT ThinwireProfileSupport;
            public TWH264_PROFILE_SUPPORT H264ProfileSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool EnhancedModeChangeSupport;
            public TW_IMG_DIRTY_REGION_SUPPORT DirtyRegionSupport;
            public TWTEXT_TRACKING_SUPPORT TextTrackingSupport;
            public TWSMALL_FRAME_SUPPORT SmallFrameSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientFPSLimitSupport;
            public TWH264_COLOR_FORMAT_SUPPORT H264ColorFormatSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool Cursor32BitsSupport;
            public TWMONITOR_DPI_SUPPORT DpiSupport;
            public TWPARTIAL_SCREEN_VIDEO_CODEC PartialScreenVideoCodecSupport;
            [MarshalAs(UnmanagedType.Bool)]
            public bool AvoidCacheSupport;
            public TWCLIENT_FPSLIMIT_V2_SUPPORT ClientFpsLimitSupportV2;
            public TWPREFERRED_GRAPHICS_MODE PreferredGraphicsMode;
            public TW_RTT_SUPPORT TwRTTSupport;
            public TWLOSSTOLERANT_CONTEXT LossTolerantContext;
        }

        public struct TWH264_PROFILE_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public UInt16 SupportedProfiles;
            public UInt16 PreferredProfiles;
        }

        /// <summary>
        /// Single-bit values, so they can be OR-ed into one mask, for example 0x0001 | 0x0002 =
        /// 0x0003 for both profiles.
        /// </summary>
        public enum TWDEEP_H264_PROFILES : int
        {
            TwH264ProfileHigh = 0x0001,
            TwH264ProfileBaseline = 0x0002
        }

        public enum TWPROFILE : int
        {
            TwProfileFull = 0,
            TwProfileReduced = 1,
            TwProfileH264 = 2,
            TwProfileH264PlusLossless = 3
        }

        public struct TWPROFILE_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public UInt16 Profile;
        }

        public struct TWSSB_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public byte MaxSsbNum;
            public byte MaxSsbPower;
        }

        public struct TWOSS_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public UInt16 MaxNumOfSurfaces;
            public byte SupportedDepths;
            public byte MinWidth;
            public byte MinHeight;
            public uint MaxBmpSize;
            public UInt16 MaxWidth;
            public UInt16 MaxHeight;
        }

        public struct TWCOMPRESSION_THRESHOLD_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public ushort LossyCompressionThreshold;
        }

        public struct TWLVB_CHECK_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public byte Version;
            public byte Mode;
            public byte MaxFrameCommands;
            public byte Reserved;
            public uint FrameStartCrc;
            public uint FrameEndCrc;
        }

        /// <summary>
        /// Nine fixed rectangles rather than an array keep the struct marshallable inline, and
        /// NumMonitors tells how many of them carry data.
        /// </summary>
        public struct TWMONITOR_LAYOUT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public byte NumMonitors;
            public byte PrimaryMonitor;
            public byte PreferredLaunchMonitor;
            public byte MmFlags;

            public RECT Monitor0;
            public RECT Monitor1;
            public RECT Monitor2;
            public RECT Monitor3;
            public RECT Monitor4;
            public RECT Monitor5;
            public RECT Monitor6;
            public RECT Monitor7;
            public RECT Monitor8;

            public RECT WorkArea0;
            public RECT WorkArea1;
            public RECT WorkArea2;
            public RECT WorkArea3;
            public RECT WorkArea4;
            public RECT WorkArea5;
            public RECT WorkArea6;
            public RECT WorkArea7;
            public RECT WorkArea8;
        }

        public struct TWFRAME_METRICS
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public byte SupportMask;
            public byte RequestMask;
        }

        public struct TW_IMG_DIRTY_REGION_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public byte ControlFlag;
        };

        public struct TWSMALL_FRAME_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public byte Supported;
            public byte VersionNumber;
            public uint Reserved;
        };

        public struct TW_RTT_SUPPORT
        {
            public bool Enabled;
            public uint Flags;
        }

        public struct TWH264_COLOR_FORMAT_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public ushort SupportedColorFormats;
        };

        public struct TWMONITOR_DPI_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public UInt16 Flags;
            public byte NumMonitors;
            /// <summary>
            /// Fixed buffers make this struct unsafe and reserve TWMAX_MONITORS entries (9 × 2
            /// bytes each) regardless of NumMonitors.
            /// </summary>
            public unsafe fixed UInt16 DevicePpi[TWMAX_MONITORS];
            public unsafe fixed UInt16 ScaleFactor[TWMAX_MONITORS];
        };

        public struct TWPARTIAL_SCREEN_VIDEO_CODEC
        {
            public bool Enabled;
            public byte MaxContexts;
            public byte Flags;
            public UInt16 MaxWidth;
            public UInt16 MaxHeight;
        }

        public struct TWTEXT_TRACKING_SUPPORT
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool Enabled;
            public UInt16 VersionNumber;
        }

        public struct TWCLIENT_FPSLIMIT_V2_SUPPORT
        {
            public bool Enabled;
            public byte ControlFlag;
        }

        public struct TWPREFERRED_GRAPHICS_MODE
        {
            public bool Enabled;
            public UInt16 PreferredGraphicsMode;
            public UInt32 Flags;
        }
        public struct TWLOSSTOLERANT_CONTEXT
        {
            public bool Enabled;
            public UInt32 Version;
            public unsafe fixed uint Reserved[3];
        }

        /// <summary>
        /// Hands the base class the name of the diagnostic block to attach to.
        /// </summary>
        public ThinwireSharedMemory()
            : base("CtxTwDiagnosticData")
        { 
        }

        /// <summary>
        /// Returns a managed snapshot of the session record, or null when the header reports no
        /// entries; Load calls it only after Attach succeeds and before Detach.
        /// </summary>
        public ThinwireSessionInfo GetData()
        {
            ThinwireSessionInfo dataItem = null;

            CTXGFXCOMMON_PERFDATA_HEADER header = new CTXGFXCOMMON_PERFDATA_HEADER();
            // The header is read from the very start of the attached buffer; GetType only supplies
            // the target type for the marshaller.
            header = (CTXGFXCOMMON_PERFDATA_HEADER)Marshal.PtrToStructure(pBuffer, header.GetType());
            // The session record starts right after the header's unmanaged size, and ToInt64 keeps
            // the full address in 64-bit processes.
            long offset = pBuffer.ToInt64() + Marshal.SizeOf(header);

            // CTX_CMD_GET_SESSION_DATA  : get capabilities of thinwire session ...
            if (header.nEntries > 0)
            {
                // Only the first record after the header is read, however large nEntries is; a
                // count of zero or less skips everything and leaves dataItem null.
                CTXTHINWIRE_SESSION_PROPERTIES sessionProps = new CTXTHINWIRE_SESSION_PROPERTIES();
                sessionProps = (CTXTHINWIRE_SESSION_PROPERTIES)Marshal.PtrToStructure(new IntPtr(offset), sessionProps.GetType());

                dataItem = new ThinwireSessionInfo();
                // The session id comes from the base class, not from the record in shared memory.
                dataItem.SessionID = _sessionID;
                dataItem.Enabled = sessionProps.Enabled;
                dataItem.VideoCodecUse = sessionProps.VideoCodecUse;
                dataItem.VideoCodecColorspace = sessionProps.VideoCodecColorspace;
                dataItem.VideoCodecTextOptimization = sessionProps.VideoCodecTextOptimization;
                dataItem.AvoidCacheCommands = sessionProps.AvoidCacheCommands;
                dataItem.ScreenToScreenCopies = sessionProps.ScreenToScreenCopies;
                dataItem.SmallFrame = sessionProps.SmallFrame;
                dataItem.ColorDepth = sessionProps.ColorDepth;
                dataItem.JpegSubsampling = sessionProps.JpegSubsampling;
                dataItem.MinFps = sessionProps.MinFps;
                dataItem.MaxFps = sessionProps.MaxFps;
                dataItem.MinVisualQuality = sessionProps.MinVisualQuality;
                dataItem.MaxVisualQuality = sessionProps.MaxVisualQuality;
                dataItem.Fps = sessionProps.Fps;
                dataItem.LossTolerantMode = sessionProps.LossTolerantMode;

                // Capabilities is never null because ThinwireSessionInfo initializes it, and as a
                // class reference its fields can be set through the getter; each struct is copied
                // by value. The copy goes field by field, so a field added to both TWCAPABILITIES
                // and ThinwireCapabilities also needs a line here.
                dataItem.Capabilities.OssSupport = sessionProps.Capabilities.OssSupport;
                dataItem.Capabilities.UseUniversalCacheHandles = sessionProps.Capabilities.UseUniversalCacheHandles;
                dataItem.Capabilities.AtomicFrameSupport = sessionProps.Capabilities.AtomicFrameSupport;
                dataItem.Capabilities.CapabilitiesUpdateSupport = sessionProps.Capabilities.CapabilitiesUpdateSupport;
                dataItem.Capabilities.CompressionThresholdSupport = sessionProps.Capabilities.CompressionThresholdSupport;
                dataItem.Capabilities.EndOfFrameSupport = sessionProps.Capabilities.EndOfFrameSupport;
                dataItem.Capabilities.EnhancedModeChangeSupport = sessionProps.Capabilities.EnhancedModeChangeSupport;
                dataItem.Capabilities.FrameMetrics = sessionProps.Capabilities.FrameMetrics;
                dataItem.Capabilities.H264DisplayChangeSupport = sessionProps.Capabilities.H264DisplayChangeSupport;
                dataItem.Capabilities.H264ProfileSupport = sessionProps.Capabilities.H264ProfileSupport;
                dataItem.Capabilities.HotBitmapCacheFixSupport = sessionProps.Capabilities.HotBitmapCacheFixSupport;
                dataItem.Capabilities.SupportedCodecs = sessionProps.Capabilities.SupportedCodecs;
                dataItem.Capabilities.ThinwireProfileSupport = sessionProps.Capabilities.ThinwireProfileSupport;
                dataItem.Capabilities.ThinwireReducerSupport = sessionProps.Capabilities.ThinwireReducerSupport;
                dataItem.Capabilities.DirtyRegion = sessionProps.Capabilities.DirtyRegionSupport;
                dataItem.Capabilities.TextTracking = sessionProps.Capabilities.TextTrackingSupport;
                dataItem.Capabilities.SmallFrameSupport = sessionProps.Capabilities.SmallFrameSupport;
                dataItem.Capabilities.ClientFPSLimitSupport = sessionProps.Capabilities.ClientFPSLimitSupport;
                dataItem.Capabilities.H264ColorFormatSupport = sessionProps.Capabilities.H264ColorFormatSupport;
                dataItem.Capabilities.Cursor32BitsSupport = sessionProps.Capabilities.Cursor32BitsSupport;
                dataItem.Capabilities.DpiSupport = sessionProps.Capabilities.DpiSupport;
                dataItem.Capabilities.PartialScreenVideoCodecSupport = sessionProps.Capabilities.PartialScreenVideoCodecSupport;
                dataItem.Capabilities.AvoidCacheSupport = sessionProps.Capabilities.AvoidCacheSupport;
                dataItem.Capabilities.ClientFpsLimitSupportV2 = sessionProps.Capabilities.ClientFpsLimitSupportV2;
                dataItem.Capabilities.PreferredGraphicsMode = sessionProps.Capabilities.PreferredGraphicsMode;
                dataItem.Capabilities.TwRTTSupport = sessionProps.Capabilities.TwRTTSupport;
                dataItem.Capabilities.LossTolerantContext = sessionProps.Capabilities.LossTolerantContext;

                // Process session-specific monitor data...
                for (uint i = 0; i < sessionProps.NumMonitors && i < FixedMaxMonitors; i++)
                {
                    // The loop stops at the smaller of NumMonitors and FixedMaxMonitors, so an
                    // oversized count cannot index past the marshalled array; NumMonitors of 2
                    // adds entries 0 and 1, and 0 leaves the list empty.
                    var info = new GfxCommonSessionMonitorInfo(i, sessionProps.Monitor[i]);
                    dataItem.Monitors.Add(info);
                }
            }

            // Null here tells callers that the block was attached but held no session entry.
            return dataItem;
        }

        /// <summary>
        /// Marshal.SizeOf gives the unmanaged size, counting 4-byte BOOLs, inline nested structs
        /// and fixed buffers, which can differ from the managed size of the struct.
        /// </summary>
        public int GetSizeOfTWCapablities()
        {
            return Marshal.SizeOf(typeof(TWCAPABILITIES));
        }
    }

    /// <summary>
    /// Thinwire virtual channel view that combines policy settings with live session data read from
    /// shared memory.
    /// </summary>
    internal class Thinwire : VirtualChannel
    {
        /// <summary>
        /// The three steps sit in separate try blocks, so a failed Init or policy load does not
        /// stop the steps after it.
        /// </summary>
        public Thinwire(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // The channel code string must match the one passed to Component.Load below; a
                // null session id falls back to 0 here and in both loads.
                Init("Thinwire", "CTXTW  ", null, sessionIdentifier.ID ?? 0);
            }
            catch (Exception ex)
            {
                // Each catch overwrites LastError, so after several failures only the last failing
                // step's message remains.
                LastError = ex.Message;
                ft.Except(ex);
            }

            try
            {
                Policy.Load(sessionIdentifier.ID ?? 0);
                // Enabled becomes true only when the policy loaded without throwing.
                Enabled = true;
            }
            catch (Exception ex)
            {
                LastError = "Failed to load policy data from Thinwire: " + ex.Message;
                ft.Except(ex);
            }

            // When Present is false the component load is skipped, IsValid stays false, and Active
            // reports Unknown.
            if (Present)
            {
                try
                {
                    Component.Load(sessionIdentifier.ID ?? 0, "CTXTW  ");
                }
                catch (Exception ex)
                {
                    LastError = "Failed to load component data from Thinwire: " + ex.Message;
                    ft.Except(ex);
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so Component and Policy are non-null
        /// even when every load fails.
        /// </summary>
        public _Component Component = new _Component();
        public _Policy Policy = new _Policy();

        public override VirtualChannelActivity? Active
        {
            get
            {
                // Unknown unless the component loaded and produced a record; IsValid can be true
                // with a null SessionInfo when the header had no entries, which still gives
                // Unknown. With a record, Enabled true maps to Enabled and false to Disabled.
                return (Component.IsValid && Component.SessionInfo != null) ? (VirtualChannelActivity?)(Component.SessionInfo.Enabled == true ? VirtualChannelActivity.Enabled : VirtualChannelActivity.Disabled) : VirtualChannelActivity.Unknown;
            }
        }

        internal class _Component
        {
            public _Component()
            {
                IsValid = false;
            }

            /// <summary>
            /// Null until a load both attaches and finds an entry.
            /// </summary>
            public ThinwireSessionInfo SessionInfo { get; private set; }
            public bool IsValid { get; private set; }
            public string GPUs { get; private set; }

            public string VideoCodecUse
            {
                get
                {
                    // Only ForActivlyChangingRegions gets readable text; None and FullScreen use
                    // the enum name, and a missing record gives an empty string.
                    return (SessionInfo != null) ? ((SessionInfo.VideoCodecUse == (Obrotro.HDX.WMI.Provider.VC.ThinwireSharedMemory.VideoCodecUse.ForActivlyChangingRegions)) ? "For actively changing regions" : SessionInfo.VideoCodecUse.ToString()) : string.Empty;
                }
            }

            /// <summary>
            /// Exceptions from attaching or parsing are traced and swallowed, leaving IsValid as it
            /// was; a failure while reading the GPU list reaches the caller.
            /// </summary>
            public void Load(UInt32 sessionId, string vcName)
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // A new reader per call, so each load attaches, reads and detaches on its own.
                ThinwireSharedMemory twSharedMem = new ThinwireSharedMemory();

                try
                {
                    // When Attach returns false nothing is read, and SessionInfo and IsValid keep
                    // their previous values.
                    if (twSharedMem.Attach(sessionId))
                    {
                        SessionInfo = twSharedMem.GetData();
                        // Set after GetData returns, so an exception during parsing leaves IsValid
                        // false on a first load.
                        IsValid = true;
                    }
                }
                catch (Exception ex)
                {
                    ft.Except(ex);
                }
                finally
                {
                    // Runs whether Attach succeeded, returned false or threw, so the block is
                    // released on every path.
                    twSharedMem.Detach();
                }

                // Outside the try, so it runs even when the shared-memory read failed, and an
                // exception here propagates to the Thinwire constructor's catch.
                GPUs = GfxCommonRegistry.GetGPUs(sessionId);

                ft.Exit();
            }
        }

        /// <summary>
        /// Snapshot of the session's graphics policy values, filled only by Load.
        /// </summary>
        internal class _Policy
        {
            public int FramesPerSecond { get; set; }
            public Obrotro.GroupPolicy.GpfxObjects.EnumVisualQuality VisualQuality { get; set; }
            public bool AllowVisuallyLosslessCompression { get; set; }
            public Obrotro.GroupPolicy.GpfxObjects.EnumVideoCodecUsage UseVideoCodec { get; set; }
            public bool UseHardwareEncodingForVideoCodec { get; set; }
            public Obrotro.GroupPolicy.GpfxObjects.EnumPreferredColorDepth PreferredColorDepthForSimpleGraphics { get; set; }
            public int MinFramesPerSecond { get; set; }
            public bool ExtraColorCompression { get; set; }
            public bool MovingImageCompression { get; set; }
            public bool OptimizeFor3dWorkload { get; set; }
            public bool DisplayLosslessIndicator { get; set; }

            /// <summary>
            /// Any exception from the policy accessors propagates; the Thinwire constructor catches
            /// it and leaves Enabled false.
            /// </summary>
            public void Load(UInt32 sessionID)
            {
                // The uint session id is cast to int; in the default unchecked context ids above
                // int.MaxValue wrap, for example 4294967295 becomes -1.
                Obrotro.GroupPolicy.GpfxObjects.GraphicsAccessors twPolicy = new Obrotro.GroupPolicy.GpfxObjects.GraphicsAccessors((int)sessionID);

                FramesPerSecond = twPolicy.FramesPerSecond;
                VisualQuality = twPolicy.VisualQuality;
                AllowVisuallyLosslessCompression = twPolicy.AllowVisuallyLosslessCompression;
                UseVideoCodec = twPolicy.UseVideoCodecForCompression;
                UseHardwareEncodingForVideoCodec = twPolicy.UseHardwareEncodingForVideoCodec;
                PreferredColorDepthForSimpleGraphics = twPolicy.PreferredColorDepthForSimpleGraphics;
                // Some properties use different names from their source, for example
                // MinFramesPerSecond reads TargetedMinimumFramesPerSecond and
                // MovingImageCompression reads MovingImageCompressionConfiguration.
                MinFramesPerSecond = twPolicy.TargetedMinimumFramesPerSecond;
                ExtraColorCompression = twPolicy.ExtraColorCompression;
                MovingImageCompression = twPolicy.MovingImageCompressionConfiguration;
                OptimizeFor3dWorkload = twPolicy.OptimizeFor3dWorkload;
                DisplayLosslessIndicator = twPolicy.DisplayLosslessIndicator;
            }
        }
    }

    /// <summary>
    /// Managed copy of the TWCAPABILITIES fields that GetData transfers; it must stay a class so
    /// GetData can set members through ThinwireSessionInfo.Capabilities.
    /// </summary>
    public class ThinwireCapabilities
    {
        /// <summary>
        /// The only auto-property in the class; the other members are public fields, and nested
        /// values are struct copies independent of the marshalled record.
        /// </summary>
        public ThinwireSharedMemory.TWOSS_SUPPORT OssSupport { get; set; }
        public uint SupportedCodecs;
        public ThinwireSharedMemory.TWCOMPRESSION_THRESHOLD_SUPPORT CompressionThresholdSupport;
        public bool EndOfFrameSupport;
        public bool ThinwireReducerSupport;
        public bool CapabilitiesUpdateSupport;
        public bool HotBitmapCacheFixSupport;
        public ThinwireSharedMemory.TWFRAME_METRICS FrameMetrics;
        public bool UseUniversalCacheHandles;
        public bool AtomicFrameSupport;
        public bool H264DisplayChangeSupport;
        public ThinwireSharedMemory.TWPROFILE_SUPPORT ThinwireProfileSupport;
        public ThinwireSharedMemory.TWH264_PROFILE_SUPPORT H264ProfileSupport;
        public bool EnhancedModeChangeSupport;
        public ThinwireSharedMemory.TW_IMG_DIRTY_REGION_SUPPORT DirtyRegion;
        public ThinwireSharedMemory.TWTEXT_TRACKING_SUPPORT TextTracking;
        public ThinwireSharedMemory.TWSMALL_FRAME_SUPPORT SmallFrameSupport;
        public bool ClientFPSLimitSupport;
        public ThinwireSharedMemory.TWH264_COLOR_FORMAT_SUPPORT H264ColorFormatSupport;
        public bool Cursor32BitsSupport;
        public ThinwireSharedMemory.TWMONITOR_DPI_SUPPORT DpiSupport;
        public ThinwireSharedMemory.TWPARTIAL_SCREEN_VIDEO_CODEC PartialScreenVideoCodecSupport;
        public bool AvoidCacheSupport;
        public ThinwireSharedMemory.TWCLIENT_FPSLIMIT_V2_SUPPORT ClientFpsLimitSupportV2;
        public ThinwireSharedMemory.TWPREFERRED_GRAPHICS_MODE PreferredGraphicsMode;
        public ThinwireSharedMemory.TW_RTT_SUPPORT TwRTTSupport;
        public ThinwireSharedMemory.TWLOSSTOLERANT_CONTEXT LossTolerantContext;
    }

    /// <summary>
    /// Managed snapshot of one session record, with its capabilities and monitor list, built by
    /// GetData.
    /// </summary>
    public class ThinwireSessionInfo
    {
        public uint SessionID { get; set; }
        /// <summary>
        /// The setter can replace or null the capabilities object, and GetData's field-by-field
        /// writes rely on it being non-null.
        /// </summary>
        public ThinwireCapabilities Capabilities
        {
            get { return _capabilities; }
            set { _capabilities = value; }
        }

        public bool Enabled { get; set; }
        public ThinwireSharedMemory.VideoCodecUse VideoCodecUse { get; set; }
        public ThinwireSharedMemory.VideoCodecColorspace VideoCodecColorspace { get; set; }
        public ThinwireSharedMemory.OptionalFeature VideoCodecTextOptimization { get; set; }
        public ThinwireSharedMemory.OptionalFeature AvoidCacheCommands { get; set; }
        public ThinwireSharedMemory.OptionalFeature ScreenToScreenCopies { get; set; }
        public ThinwireSharedMemory.OptionalFeature SmallFrame { get; set; }
        public byte ColorDepth { get; set; }
        public ThinwireSharedMemory.OptionalFeature JpegSubsampling { get; set; }
        public byte MinFps { get; set; }
        public byte MaxFps { get; set; }
        public ThinwireSharedMemory.VisualQuality MinVisualQuality { get; set; }
        public ThinwireSharedMemory.VisualQuality MaxVisualQuality { get; set; }
        public uint Fps { get; set; }
        public ThinwireSharedMemory.OptionalFeature LossTolerantMode { get; set; }
        /// <summary>
        /// Created empty so GetData can Add monitors without a null check.
        /// </summary>
        public List<GfxCommonSessionMonitorInfo> Monitors = new List<GfxCommonSessionMonitorInfo>();

        /// <summary>
        /// Created up front so a new ThinwireSessionInfo always has a capabilities object for
        /// GetData to fill.
        /// </summary>
        private ThinwireCapabilities _capabilities = new ThinwireCapabilities();
    }
}
