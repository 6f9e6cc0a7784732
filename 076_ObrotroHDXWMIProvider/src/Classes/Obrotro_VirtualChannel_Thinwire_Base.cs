/*
 * Publishes a read-only snapshot of a display channel's policy, session, monitor and capability
 * values to WMI, one probe property per value. Every getter starts from the protected _thinwire
 * field and walks either into Policy, or into Component and from there into SessionInfo and then
 * Monitors or Capabilities. Each getter checks every link it walks for null and returns a fixed
 * default (0, false or null) as soon as one is missing, so a partly filled object never makes a
 * WMI read throw. Nothing here writes state: each read reflects whatever _thinwire holds at that
 * moment, and the per-monitor getters are virtual so a subclass may override which monitor entry
 * they report.
 */
using System;
using System.Management.Instrumentation;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using upv = Obrotro.HDX.WMI.Provider.VC;
namespace Obrotro.HDX.WMI.Provider.Classes
{

    /// <summary>
    /// This is the base WMI probe for the ThinWire VC
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Thinwire_Base")]
    class Obrotro_VirtualChannel_Thinwire_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Sole data source for every probe in this class; it is protected and only read here. Each
        /// getter re-reads it on every call and treats null as "no data", returning that probe's
        /// default. An instance whose field was never set therefore still answers every WMI query,
        /// with 0 for numbers, false for flags and null for text.
        /// </summary>
        protected upv.Thinwire _thinwire;

        /// <summary>
        /// Policy FramesPerSecond
        /// </summary>
        [ManagementProbe]
        public Int32 Policy_FramesPerSecond
        {
            // Policy probes depend on only two links, _thinwire and Policy, and never touch
            // Component. Policy values can therefore be reported while Component is still null,
            // and the Component_ probes further down can report while Policy is null.
            get
            {
                // The checks run left to right and short-circuit, so Policy is never dereferenced
                // when _thinwire is null. A returned 0 means either a missing object or a real
                // policy value of 0; a consumer cannot tell the two apart from this property
                // alone.
                if (_thinwire == null || _thinwire.Policy == null)
                    return 0;
                return _thinwire.Policy.FramesPerSecond;
            }
        }

        /// <summary>
        /// Policy VisualQuality
        /// </summary>
        [ManagementProbe]
        public string Policy_VisualQuality
        {
            // String-typed probes signal a missing link with null, whereas the bool and integer
            // probes have to fall back to false or 0. This gives text properties a distinct
            // "absent" marker that the value-typed ones lack.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return null;
                // The policy value is turned into text with ToString before it reaches WMI, so the
                // published property is a string whatever type VisualQuality has. Changing that
                // type changes the text consumers see even though this getter stays the same.
                return _thinwire.Policy.VisualQuality.ToString();
            }
        }

        /// <summary>
        /// Policy AllowVisuallyLosslessCompression
        /// </summary>
        [ManagementProbe]
        public bool Policy_AllowVisuallyLosslessCompression
        {
            // Bool probes return false when a link is missing, so a false here covers both a
            // policy that disallows the setting and a Policy that has not been populated yet.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return false;
                return _thinwire.Policy.AllowVisuallyLosslessCompression;
            }
        }

        /// <summary>
        /// Policy UseVideoCodec
        /// </summary>
        [ManagementProbe]
        public string Policy_UseVideoCodec
        {
            // Uses the same text conversion as Policy_VisualQuality: UseVideoCodec goes out
            // through ToString, so its WMI type is string and a missing _thinwire or Policy yields
            // null instead of text.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return null;
                return _thinwire.Policy.UseVideoCodec.ToString();
            }
        }

        /// <summary>
        /// Policy UseHardwareEncodingForVideoCodec
        /// </summary>
        [ManagementProbe]
        public bool Policy_UseHardwareEncodingForVideoCodec
        {
            // Returns the policy flag unchanged. The same false stands for a disabled setting and
            // for an absent Policy, so a consumer that needs the difference must check
            // Policy_VisualQuality or another string probe for null.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return false;
                return _thinwire.Policy.UseHardwareEncodingForVideoCodec;
            }
        }

        /// <summary>
        /// Policy PreferredColorDepthForSimpleGraphics
        /// </summary>
        [ManagementProbe]
        public string Policy_PreferredColorDepthForSimpleGraphics
        {
            // Contrast this with Component_ColorDepth further down, which publishes a byte read
            // from SessionInfo. This policy value instead goes out as whatever text ToString
            // produces for it.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return null;
                return _thinwire.Policy.PreferredColorDepthForSimpleGraphics.ToString();
            }
        }

        /// <summary>
        /// Policy MinFramesPerSecond
        /// </summary>
        [ManagementProbe]
        public Int32 Policy_MinFramesPerSecond
        {
            // Paired with Policy_FramesPerSecond: both are Int32 read from Policy and both fall
            // back to 0. Each is read by its own WMI call, so the two numbers come from separate
            // passes over _thinwire, not one combined read.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return 0;
                return _thinwire.Policy.MinFramesPerSecond;
            }
        }

        /// <summary>
        /// Policy ExtraColorCompression
        /// </summary>
        [ManagementProbe]
        public bool Policy_ExtraColorCompression
        {
            // This and the remaining Policy flags down to Policy_DisplayLosslessIndicator repeat
            // the same two-link guard. If Policy gains or loses a member, the matching probe has
            // to be added or removed here by hand, because nothing maps the two automatically.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return false;
                return _thinwire.Policy.ExtraColorCompression;
            }
        }

        /// <summary>
        /// Policy MovingImageCompression
        /// </summary>
        [ManagementProbe]
        public bool Policy_MovingImageCompression
        {
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return false;
                return _thinwire.Policy.MovingImageCompression;
            }
        }

        /// <summary>
        /// Policy OptimizeFor3dWorkload
        /// </summary>
        [ManagementProbe]
        public bool Policy_OptimizeFor3dWorkload
        {
            // Reads a single bool from Policy; as with the other policy flags, false is both the
            // disabled value and the missing-object default.
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return false;
                return _thinwire.Policy.OptimizeFor3dWorkload;
            }
        }

        /// <summary>
        /// Policy DisplayLosslessIndicator
        /// </summary>
        [ManagementProbe]
        public bool Policy_DisplayLosslessIndicator
        {
            get
            {
                if (_thinwire == null || _thinwire.Policy == null)
                    return false;
                return _thinwire.Policy.DisplayLosslessIndicator;
            }
        }

        /// <summary>
        /// component_IsValid
        /// </summary>
        [ManagementProbe]
        public bool Component_IsValid
        {
            // Needs only _thinwire and Component, not SessionInfo. It can therefore report true
            // while every SessionInfo-based probe below still returns its default because
            // SessionInfo is null.
            get
            {
                if (_thinwire == null || _thinwire.Component == null)
                    return false;
                return _thinwire.Component.IsValid;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Enabled
        {
            // The WMI name drops the SessionInfo segment: this reads
            // Component.SessionInfo.Enabled, not a flag on Component itself, which is why the
            // guard has a third link. Because the probe attribute gives no separate name, renaming
            // the C# property renames the WMI property too.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return false;
                return _thinwire.Component.SessionInfo.Enabled;
            }
        }

        /// <summary>
        /// Component_VideoCodecUse
        /// </summary>
        [ManagementProbe]
        public string Component_VideoCodecUse
        {
            // Like Component_IsValid, this guards only _thinwire and Component, because
            // VideoCodecUse sits on Component rather than on SessionInfo.
            get
            {
                if (_thinwire == null || _thinwire.Component == null)
                    return null;
                // Returned without ToString, so whatever string Component holds, including null,
                // goes straight to WMI. A null result can mean either a missing Component or an
                // unset value.
                return _thinwire.Component.VideoCodecUse;
            }
        }

        /// <summary>
        /// Component_SessionInfo_VideoCodecColorspace
        /// </summary>
        [ManagementProbe]
        public string Component_VideoCodecColorspace
        {
            // Unlike Component_VideoCodecUse, this value lives on SessionInfo and is converted
            // with ToString after the three-link check, so it is published as text built from the
            // session value.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.VideoCodecColorspace.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_VideoCodecTextOptimization
        /// </summary>
        [ManagementProbe]
        public string Component_VideoCodecTextOptimization
        {
            // Same pattern as Component_VideoCodecColorspace: three-link guard, then the
            // SessionInfo value as text, with null as the absent marker.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.VideoCodecTextOptimization.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_AvoidCacheCommands
        /// </summary>
        [ManagementProbe]
        public string Component_AvoidCacheCommands
        {
            // Publishes the session's AvoidCacheCommands as text. Compare
            // Component_Capabilities_AvoidCacheSupport near the end, which is a bool read from
            // Capabilities instead of SessionInfo; the two probes read different objects and can
            // disagree.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.AvoidCacheCommands.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_ScreenToScreenCopies
        /// </summary>
        [ManagementProbe]
        public string Component_ScreenToScreenCopies
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.ScreenToScreenCopies.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_SmallFrame
        /// </summary>
        [ManagementProbe]
        public string Component_SmallFrame
        {
            // Reads the session's SmallFrame value as text; the
            // Component_Capabilities_SmallFrameSupport probes further down read separate
            // capability members from Capabilities, not this value.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.SmallFrame.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_ColorDepth
        /// </summary>
        [ManagementProbe]
        public byte Component_ColorDepth
        {
            // Published as a byte straight from SessionInfo, so its range is 0 to 255 and 0
            // doubles as the absent marker. A missing SessionInfo and a ColorDepth of 0 both read
            // as 0.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return 0;
                return _thinwire.Component.SessionInfo.ColorDepth;
            }
        }

        /// <summary>
        /// Component_SessionInfo_JpegSubsampling
        /// </summary>
        [ManagementProbe]
        public string Component_JpegSubsampling
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.JpegSubsampling.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_MinFps
        /// </summary>
        [ManagementProbe]
        public byte Component_MinFps
        {
            // MinFps and MaxFps are bytes, while Component_Fps further down is UInt32 and traced.
            // Each of the three is fetched by its own WMI call, so together they are not a single
            // consistent snapshot if _thinwire changes between reads.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return 0;
                return _thinwire.Component.SessionInfo.MinFps;
            }
        }

        /// <summary>
        /// Component_SessionInfo_MaxFps
        /// </summary>
        [ManagementProbe]
        public byte Component_MaxFps
        {
            // Read independently of Component_MinFps; this getter only guards the chain and
            // returns the byte as it stands.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return 0;
                return _thinwire.Component.SessionInfo.MaxFps;
            }
        }

        /// <summary>
        /// Component_SessionInfo_MinVisualQuality
        /// </summary>
        [ManagementProbe]
        public string Component_MinVisualQuality
        {
            // Policy_VisualQuality holds one policy setting, while this and
            // Component_MaxVisualQuality read a pair of values from SessionInfo. All three are
            // strings made by ToString and all three return null when their chain is broken.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.MinVisualQuality.ToString();
            }
        }

        /// <summary>
        /// Component_SessionInfo_MaxVisualQuality
        /// </summary>
        [ManagementProbe]
        public string Component_MaxVisualQuality
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                    return null;
                return _thinwire.Component.SessionInfo.MaxVisualQuality.ToString();
            }
        }

        /// <summary>
        /// Component_GPUs
        /// </summary>
        [ManagementProbe]
        public string Component_GPUs
        {
            // Guards only _thinwire and Component, then returns the GPUs string as is, so a null
            // GPUs value is indistinguishable from a missing Component.
            get
            {
                if (_thinwire == null || _thinwire.Component == null)
                    return null;
                return _thinwire.Component.GPUs;
            }
        }

        /// <summary>
        /// Component_LayoutHeight
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_MonitorLayout_Height
        {
            // The height is computed by the static helper
            // upv.GfxCommonSessionMonitorInfo.LayoutHeight over the whole Monitors collection, not
            // read from one monitor. The guard adds Monitors to the chain so the helper is never
            // given null, but it has no Count test, so an empty list is passed to the helper and
            // its result is returned.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null)
                    return 0;
                return upv.GfxCommonSessionMonitorInfo.LayoutHeight(_thinwire.Component.SessionInfo.Monitors);
            }
        }

        /// <summary>
        /// Component_SessionLayoutWidth
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_MonitorLayout_Width
        {
            // Same guard and helper pattern as Component_MonitorLayout_Height, using LayoutWidth.
            // Width and height are computed on separate reads, each with its own pass over
            // Monitors.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null)
                    return 0;
                return upv.GfxCommonSessionMonitorInfo.LayoutWidth(_thinwire.Component.SessionInfo.Monitors); ;
            }
        }

        /// <summary>
        /// Component_MonitorCount
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_MonitorLayout_Count
        {
            // The cast converts the collection count to the UInt32 this probe publishes. With
            // three monitors it returns 3; a null Monitors returns 0, the same as an empty list,
            // so the two cases look alike to a consumer.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null)
                    return 0;
                return (UInt32) _thinwire.Component.SessionInfo.Monitors.Count;
            }
        }

        /// <summary>
        /// Internal for the WMI provider
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_MonitorLayout_PrimaryID
        {
            // It carries the probe attribute like the others, so it is published to WMI. The ID
            // comes from the PrimaryID helper over the whole list, whereas Component_MonitorID and
            // the other virtual monitor probes read entry 0 directly.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null)
                    return 0;
                return upv.GfxCommonSessionMonitorInfo.PrimaryID(_thinwire.Component.SessionInfo.Monitors);
            }
        }
        
        /// <summary>
        /// Component_MonitorID
        /// </summary>
        [ManagementProbe]
        public virtual UInt32 Component_MonitorID
        {
            // This and every virtual monitor probe below report only Monitors[0], the first entry
            // in the collection, whatever order the list is in. The Count <= 0 test follows the
            // null test, so the indexer is reached only for a non-empty list and an empty list
            // returns the default instead of throwing.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return 0;
                // Being virtual, this getter can be overridden to report another entry; the
                // version here fixes the index at 0.
                return _thinwire.Component.SessionInfo.Monitors[0].ID;
            }
        }

        /// <summary>
        /// Component_Monitor_IsPrimary
        /// </summary>
        [ManagementProbe]
        public virtual bool Component_Monitor_IsPrimary
        {
            get
            {
                // Same five-part guard as Component_MonitorID; both the null check on Monitors and
                // the Count check are needed before the index below.
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return false;
                // Reports the IsPrimary flag of entry 0 only. In a multi-monitor session this is
                // true only when the first listed monitor is the primary one, and false otherwise
                // even though a primary exists; Component_MonitorLayout_PrimaryID covers the list
                // as a whole.
                return _thinwire.Component.SessionInfo.Monitors[0].IsPrimary;
            }
        }

        /// <summary>
        /// Component_Monitor_Left
        /// </summary>
        [ManagementProbe]
        public virtual int Component_Monitor_Left
        {
            // The four edge probes return the left, right, top and bottom fields of entry 0 as
            // signed ints, unlike the UInt32 layout probes above, so any sign in these fields
            // reaches the consumer unchanged.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return 0;
                return _thinwire.Component.SessionInfo.Monitors[0].left;
            }
        }

        /// <summary>
        /// Component_Monitor_Right
        /// </summary>
        [ManagementProbe]
        public virtual int Component_Monitor_Right
        {
            get
            {
                // Mirrors Component_Monitor_Left, reading the right field from the same first
                // entry; all four edges come from entry 0 unless a subclass overrides them.
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return 0;
                return _thinwire.Component.SessionInfo.Monitors[0].right;
            }
        }

        /// <summary>
        /// Component_Monitor_Top
        /// </summary>
        [ManagementProbe]
        public virtual int Component_Monitor_Top
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return 0;
                // Reads the top field of entry 0; 0 is both the empty-list default and a possible
                // real coordinate.
                return _thinwire.Component.SessionInfo.Monitors[0].top;
            }
        }

        /// <summary>
        /// Component_Monitor_Bottom
        /// </summary>
        [ManagementProbe]
        public virtual int Component_Monitor_Bottom
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return 0;
                // Reads the bottom field of entry 0, completing the four edges of the first
                // monitor.
                return _thinwire.Component.SessionInfo.Monitors[0].bottom;
            }
        }

        /// <summary>
        /// Whether Hardware Encode is in use
        /// </summary>
        [ManagementProbe]
        public virtual bool Component_Monitor_HardwareEncodeInUse
        {
            get
            {
                // The guard is repeated in full rather than shared, so each monitor probe stays
                // correct on its own if another is changed or overridden.
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return false;

                // The flag comes from the same entry 0 as the other monitor probes, so in the
                // class as written it describes the same monitor as Component_MonitorID.
                return _thinwire.Component.SessionInfo.Monitors[0].HardwareEncodeInUse;
            }
        }

        /// <summary>
        /// Whether Hardware Encode setting is still specified
        /// </summary>
        [ManagementProbe]
        public virtual bool Component_Monitor_HardwareEncodeCurrent
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return false;

                // Read from the same entry as Component_Monitor_HardwareEncodeInUse, so both flags
                // describe one monitor unless a subclass overrides only one of them.
                return _thinwire.Component.SessionInfo.Monitors[0].HardwareEncodeCurrent;
            }
        }

        /// <summary>
        /// CaptureMethod
        /// </summary>
        [ManagementProbe]
        public virtual string Component_Monitor_CaptureMethod
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return null;
                // The monitor's CaptureMethod is published as text through ToString, with null
                // marking a missing or empty monitor list.
                return _thinwire.Component.SessionInfo.Monitors[0].CaptureMethod.ToString();
            }
        }

        /// <summary>
        /// Display Vendor
        /// </summary>
        [ManagementProbe]
        public virtual string Component_Monitor_DisplayVendor
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return null;
                // Text is produced by the monitor entry's own VendorIdString method and returned
                // as is; this getter adds only the null and empty-list guard.
                return _thinwire.Component.SessionInfo.Monitors[0].VendorIdString();
            }
        }

        /// <summary>
        /// Video codec type
        /// </summary>
        [ManagementProbe]
        public virtual string Component_Monitor_VideoCodecType
        {
            get
            {
#pragma warning disable 0618
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return null;
                // The label text comes from CodecIdString on entry 0, given the literal
                // "VideoCodecType" as its argument; this getter does no formatting of its own.
                return _thinwire.Component.SessionInfo.Monitors[0].CodecIdString("VideoCodecType");
#pragma warning restore 0618
            }
        }

        /// <summary>
        /// Current Video codec type
        /// </summary>
        [ManagementProbe]
        public virtual string Component_Monitor_VideoCodecTypeCurrent
        {
            get
            {
#pragma warning disable 0618
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Monitors == null ||
                    _thinwire.Component.SessionInfo.Monitors.Count <= 0)
                    return null;
                // Identical to Component_Monitor_VideoCodecType except for the literal handed to
                // CodecIdString. The output depends on that literal, so copying one getter to make
                // another requires changing it.
                return _thinwire.Component.SessionInfo.Monitors[0].CodecIdString("VideoCodecTypeCurrent");
#pragma warning restore 0618
            }
        }


        /// <summary>
        /// Component_SessionInfo_Fps
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Fps
        {
            // Unlike most getters here, this one is traced: it opens a FunctionTrace for the
            // current method, logs the value it is about to return, and closes the trace before
            // returning. Both branches assign ret, so the single Exit call below runs on either
            // path.
            get
            {
                // MethodInfo.GetCurrentMethod inside a property getter yields the accessor method,
                // get_Component_Fps, so the trace is labelled with that accessor rather than the
                // bare property name.
                FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                UInt32 ret;
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo == null)
                {
                    ret = 0;
                    // A missing link logs the literal "ret = 0" with a space, while a real value
                    // logs "ret =" followed by the number, for example "ret =30". A real 0 logs
                    // "ret =0", so the log separates the two cases even though the returned value
                    // cannot.
                    funcTrace.Log("ret = 0");
                }
                else
                {
                    // Fps is published as UInt32 here, whereas the session's MinFps and MaxFps are
                    // bytes.
                    ret = _thinwire.Component.SessionInfo.Fps;
                    funcTrace.Log("ret =" + ret);
                }
                // Exit is called once, after the branch, so each normal return of this getter
                // closes the trace it opened.
                funcTrace.Exit();
                return ret;
            }
        }

        /// <summary>
        /// Component_SessionInfo_LossTolerantMode
        /// </summary>
        [ManagementProbe]
        public string Component_LossTolerantMode
        {
            // Traced in the same way as Component_Fps, but it guards only three links and returns
            // text, with null marking the missing case.
            get
            {
                FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                string ret;
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null)
                {
                    ret = null;
                    // A missing link logs the literal "ret = null"; a present value logs "ret ="
                    // followed by its text, so the log shows which branch ran.
                    funcTrace.Log("ret = null");
                }
                else
                {
                    // ToString runs once and its result is both logged and returned, so the log
                    // matches exactly what WMI receives.
                    ret = _thinwire.Component.SessionInfo.LossTolerantMode.ToString();
                    funcTrace.Log("ret =" + ret);
                }
                funcTrace.Exit();
                return ret;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_SupportedCodecs
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_SupportedCodecs
        {
            // From here to the end, each getter guards the chain _thinwire, Component,
            // SessionInfo, Capabilities and then reads one member of Capabilities. The defaults
            // are false for flags and 0 for numbers, and none of these probes is traced.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                // SupportedCodecs goes out as a raw UInt32. No bit of it is decoded here, so
                // consumers receive the whole value and must interpret it themselves.
                return _thinwire.Component.SessionInfo.Capabilities.SupportedCodecs;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_EndOfFrameSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_EndOfFrameSupport
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.EndOfFrameSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_ThinwireReducerSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_ThinwireReducerSupport
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.ThinwireReducerSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_CapabilitiesUpdateSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_CapabilitiesUpdateSupport
        {
            // Each of these capability flags is a single bool read straight from Capabilities, so
            // the guard is the only logic. A false result merges "not supported" with
            // "Capabilities not yet present".
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.CapabilitiesUpdateSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_HotBitmapCacheFixSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_HotBitmapCacheFixSupport
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.HotBitmapCacheFixSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_UseUniversalCacheHandles
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_UseUniversalCacheHandles
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.UseUniversalCacheHandles;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_AtomicFrameSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_AtomicFrameSupport
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.AtomicFrameSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_H264DisplayChangeSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_H264DisplayChangeSupport
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.H264DisplayChangeSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_EnhancedModeChangeSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_EnhancedModeChangeSupport
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.EnhancedModeChangeSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_ThinwireProfile_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_ThinwireProfileEnabled
        {
            // From this probe on, several capabilities are nested: the getter reads
            // Capabilities.ThinwireProfileSupport and then its Enabled member. The null guard
            // covers the chain up to Capabilities, and the member below is read from that
            // sub-object.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.ThinwireProfileSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_Capabilities_ThinwireProfile_Profile
        /// </summary>
        [ManagementProbe]
        public  UInt32 Component_Capabilities_ThinwireProfile
        {
            // Paired with Component_Capabilities_ThinwireProfileEnabled: it reads Profile from the
            // same ThinwireProfileSupport sub-object and returns it as a UInt32 with 0 as the
            // default.
            get
            {
                if(_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.ThinwireProfileSupport.Profile;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_FrameMetrics_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_FrameMetrics_Enabled
        {
            // FrameMetrics supplies three probes, an Enabled flag and two masks, each fetched by a
            // separate WMI read.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.FrameMetrics.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_FrameMetrics_SupportMask
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_FrameMetrics_SupportMask
        {
            // The support mask and the request mask below are published side by side as raw UInt32
            // values; any comparison between them, such as which requested bits are supported, is
            // left to the consumer.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.FrameMetrics.SupportMask;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_FrameMetrics_RequestMask
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_FrameMetrics_RequestMask
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.FrameMetrics.RequestMask;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_CompressionThresholdSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_CompressionThreshold_Enabled
        {
            // The WMI name shortens CompressionThresholdSupport to CompressionThreshold; the value
            // itself is returned unchanged.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.CompressionThresholdSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_CompressionThresholdSupport_LossyCompressionThreshold
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_CompressionThreshold_LossyCompressionThreshold
        {
            // LossyCompressionThreshold is passed through as a UInt32; 0 is both the default for a
            // broken chain and a possible real threshold.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.CompressionThresholdSupport.LossyCompressionThreshold;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_H264ProfileSupport_SupportedProfiles
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_H264Profile_SupportedProfiles
        {
            // SupportedProfiles and the PreferredProfiles probe below are two separate UInt32
            // values from H264ProfileSupport, each returned as is, with no bit decoding.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.H264ProfileSupport.SupportedProfiles;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_H264ProfileSupport_PreferredProfiles
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_H264Profile_PreferredProfiles
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.H264ProfileSupport.PreferredProfiles;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_OSS_Enabled
        {
            // The OSS probes map to Capabilities.OssSupport. The WMI names use OSS in capitals
            // while the C# member is OssSupport, so a search by one spelling misses the other.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_MaxNumOfSurfaces
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_MaxNumOfSurfaces
        {
            // MaxNumOfSurfaces is a plain UInt32 count from OssSupport, returned as is.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.MaxNumOfSurfaces;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_SupportedDepths
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_SupportedDepths
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.SupportedDepths;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_MinWidth
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_MinWidth
        {
            // MinWidth, MinHeight, MaxWidth and MaxHeight are published as four separate numbers,
            // each fetched by its own WMI read from OssSupport.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.MinWidth;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_MinHeight
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_MinHeight
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.MinHeight;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_MaxBmpSize
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_MaxBmpSize
        {
            // MaxBmpSize is returned as a raw UInt32 from OssSupport with 0 as the broken-chain
            // default.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.MaxBmpSize;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_MaxWidth
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_MaxWidth
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.MaxWidth;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_OssSupport_MaxHeight
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_OSS_MaxHeight
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.OssSupport.MaxHeight;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_DirtyRegion_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_DirtyRegion_Enabled
        {
            // DirtyRegion exposes only its Enabled member here; no other field of it is published.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.DirtyRegion.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_TextTracking_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_TextTracking_Enabled
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.TextTracking.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_TextTracking_Version
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_TextTracking_Version
        {
            // The WMI name ends in Version while the member read is TextTracking.VersionNumber;
            // renaming either side does not update the other.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.TextTracking.VersionNumber;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_SmallFrameSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_SmallFrameSupport_Enabled
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.SmallFrameSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_SmallFrameSupport_Supported
        /// </summary>
        [ManagementProbe]
        public byte Component_Capabilities_SmallFrameSupport_Supported
        {
            // Supported and VersionNumber are bytes, unlike most capability numbers here, which
            // are UInt32. Compare Component_SmallFrame above, which publishes a session value as
            // text rather than a capability.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.SmallFrameSupport.Supported;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_SmallFrameSupport_VersionNumber
        /// </summary>
        [ManagementProbe]
        public byte Component_Capabilities_SmallFrameSupport_VersionNumber
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.SmallFrameSupport.VersionNumber;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_ClientFPSLimitSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_ClientFPSLimitSupport
        {
            // This reads ClientFPSLimitSupport as a plain bool, while the V2 probes near the end
            // read a separate, differently cased member, ClientFpsLimitSupportV2, with Enabled and
            // ControlFlag.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.ClientFPSLimitSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_H264ColorFormatSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_H264ColorFormatSupport_Enabled
        {
            // H264ColorFormatSupport supplies an Enabled flag here and a SupportedColorFormats
            // number below, both read directly once Capabilities is non-null.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.H264ColorFormatSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_H264ColorFormatSupport_SupportedColorFormats
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_H264ColorFormatSupport_SupportedColorFormats
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.H264ColorFormatSupport.SupportedColorFormats;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_Cursor32BitsSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_Cursor32BitsSupport
        {
            // A single bool from Capabilities; false means either unsupported or a missing link in
            // the chain.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.Cursor32BitsSupport;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_DpiSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_Dpi_Enabled
        {
            // The WMI name shortens DpiSupport to Dpi; Enabled and Flags below are both read from
            // that one sub-object.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.DpiSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_DpiSupport_Flags
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_Dpi_Flags
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.DpiSupport.Flags;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_PartialScreenVideoCodecSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_PartialScreenVideoCodec_Enabled
        {
            // PartialScreenVideoCodecSupport supplies five probes: Enabled, MaxContexts, Flags,
            // MaxWidth and MaxHeight, all returned unchanged.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.PartialScreenVideoCodecSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_PartialScreenVideoCodecSupport_MaxContexts
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_PartialScreenVideoCodec_MaxContexts
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.PartialScreenVideoCodecSupport.MaxContexts;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_PartialScreenVideoCodecSupport_Flags
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_PartialScreenVideoCodec_Flags
        {
            // Flags is a raw UInt32 with no bit decoding, handled the same way as the other masks
            // in this class.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.PartialScreenVideoCodecSupport.Flags;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_PartialScreenVideoCodecSupport_MaxWidth
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_PartialScreenVideoCodec_MaxWidth
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.PartialScreenVideoCodecSupport.MaxWidth;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_PartialScreenVideoCodecSupport_MaxHeight
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_PartialScreenVideoCodec_MaxHeight
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.PartialScreenVideoCodecSupport.MaxHeight;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_AvoidCacheSupport
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_AvoidCacheSupport
        {
            // A Capabilities bool, distinct from Component_AvoidCacheCommands above, which is text
            // from SessionInfo; the two come from different objects.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.AvoidCacheSupport;
            }
        }
    
        /// <summary>
        /// Component_SessionInfo_Capabilities_ClientFPSLimitSupportV2_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_FpsLimitV2_Enabled
        {
            // The FpsLimitV2 probes read ClientFpsLimitSupportV2 while the WMI names use a shorter
            // form, so both names have to be kept in step by hand.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.ClientFpsLimitSupportV2.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_ClientFPSLimitSupportV2_ControlFlag
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_FpsLimitV2_ControlFlag
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.ClientFpsLimitSupportV2.ControlFlag;
            }
        }
        
        /// <summary>
        /// Component_SessionInfo_Capabilities_TwRTTSupport_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_Rtt_Enabled
        {
            // The Rtt probes read TwRTTSupport; the WMI names use the shorter Rtt form for the
            // same sub-object.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.TwRTTSupport.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_TwRTTSupport_Flags
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_Rtt_Flags
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                return _thinwire.Component.SessionInfo.Capabilities.TwRTTSupport.Flags;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_LossTolerantContext_Enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_Capabilities_LossTolerantContext_Enabled
        {
            // The last pair reads Capabilities.LossTolerantContext. Compare
            // Component_LossTolerantMode, which reads SessionInfo.LossTolerantMode as text and is
            // traced, whereas these are plain untraced reads.
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return false;
                return _thinwire.Component.SessionInfo.Capabilities.LossTolerantContext.Enabled;
            }
        }

        /// <summary>
        /// Component_SessionInfo_Capabilities_LossTolerantContext_Version
        /// </summary>
        [ManagementProbe]
        public UInt32 Component_Capabilities_LossTolerantContext_Version
        {
            get
            {
                if (_thinwire == null || _thinwire.Component == null || _thinwire.Component.SessionInfo == null || _thinwire.Component.SessionInfo.Capabilities == null)
                    return 0;
                // Version is returned as a UInt32 with 0 as the broken-chain default, the same
                // pattern as every other number in this class.
                return _thinwire.Component.SessionInfo.Capabilities.LossTolerantContext.Version;
            }
        }
    }
}
