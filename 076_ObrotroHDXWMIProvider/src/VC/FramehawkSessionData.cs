/*
 * Models the per-session graphics diagnostics read from the section named CtxFhDiagnosticData,
 * together with the per-monitor details they contain. FramehawkSharedMemory inherits Attach and
 * Detach from GfxCommonSharedMemory and adds GetData, which reads only the first record after the
 * header. GfxCommonSessionMonitorInfo copies one GfxMonitor into plain fields. It also provides
 * static helpers that derive the primary monitor and the overall layout size from a list of
 * monitors.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Ica;
using System.Collections.Generic;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Access read only data stored in Framehawk session shared memory
    /// with a bit of interop - C++ structs to C#, etc.
    /// </summary>
    /// 
    public class FramehawkSessionInfo
    {
        public FramehawkSessionInfo() { }

        public bool Connected { get; set; }
        public bool Enabled { get; set; }
        public int Loss { get; set; }
        public int Bandwidth { get; set; }
        public int Latency { get; set; }
        public uint Fps { get; set; }
        public uint SessionID { get; set; }
        /// <summary>
        /// Filled by GetData with at most FixedMaxMonitors entries, in the order of the
        /// shared-memory array.
        /// </summary>
        public List<GfxCommonSessionMonitorInfo> Monitors = new List<GfxCommonSessionMonitorInfo>();
    }

    public class FramehawkSharedMemory : GfxCommonSharedMemory
    {
        public FramehawkSharedMemory() : base("CtxFhDiagnosticData") { }

        /// <summary>
        /// No StructLayout attribute is given, so default sequential layout and packing apply;
        /// field order and the Monitor array length must match the bytes in the section.
        /// </summary>
        [ComVisible(false)]
        public struct CTXFRAMEHAWK_SESSION_PROPERTIES
        {
            [MarshalAs(UnmanagedType.I1)] // Required to use bool!
            public bool Connected;
            [MarshalAs(UnmanagedType.I1)] // Required to use bool!
            public bool Started;
            public System.Int32 Loss;
            public System.Int32 Bandwidth;
            public System.Int32 Latency;
            public System.UInt32 Fps;
            public System.UInt32 NumMonitors;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = FixedMaxMonitors)]
            public GfxMonitor[] Monitor;
        };

        /// <summary>
        /// Must be called between Attach and Detach. Only the first record is read and its session
        /// field is not compared; the returned SessionID is simply the attached ID. Returns null
        /// when the header reports no entries.
        /// </summary>
        public FramehawkSessionInfo GetData()
        {
            FramehawkSessionInfo sess = null;
            
            var Header = (CTXGFXCOMMON_PERFDATA_HEADER)Marshal.PtrToStructure(pBuffer, typeof(CTXGFXCOMMON_PERFDATA_HEADER));

            long recordAddress = pBuffer.ToInt64() + Marshal.SizeOf(Header);
            if (Header.nEntries > 0)
            {
                CTXFRAMEHAWK_SESSION_PROPERTIES sessdata = new CTXFRAMEHAWK_SESSION_PROPERTIES();
                sessdata = (CTXFRAMEHAWK_SESSION_PROPERTIES)(Marshal.PtrToStructure(new IntPtr(recordAddress), sessdata.GetType()));
                sess = new FramehawkSessionInfo();
                sess.SessionID = this._sessionID;
                // The Started flag becomes Enabled, which the channel's Active property turns into
                // Active or Inactive.
                sess.Enabled = (sessdata.Started == true) ? true : false;
                sess.Connected = (sessdata.Connected == true) ? true : false;
                sess.Fps = sessdata.Fps;
                sess.Bandwidth = sessdata.Bandwidth;
                sess.Latency = sessdata.Latency;
                sess.Loss = sessdata.Loss;
                UInt32 n = 0;
                // Bounded by both NumMonitors and the array length, so a count above 64 yields
                // only 64 monitors. Example: NumMonitors 3 yields monitors with IDs 0, 1 and 2.
                for (n = 0; n < sessdata.NumMonitors && n < FixedMaxMonitors; n++)
                {
                    GfxCommonSessionMonitorInfo monitor = new GfxCommonSessionMonitorInfo(n, sessdata.Monitor[n]);
                    sess.Monitors.Add(monitor);
                }
            }
            return sess;
        }
    }

    public class GfxCommonSessionMonitorInfo
    {
        private const uint VenIdNvidia = 0x10DE;
        private const uint VenIdIntel = 0x8086;
        private const uint VenIdAmd = 0x1002;
        private const uint VenIdObrotro = 0x5853;
        private const uint VenIdObrotroIDD = 0x10035853;
        private const uint VenIdObrotroDOD = 0x10025853;

        public uint ID;
        public Boolean IsPrimary;
        public Int32 left;
        public Int32 top;
        public Int32 right;
        public Int32 bottom;
        public GfxCommonSharedMemory.GfxCaptureMethod CaptureMethod;
        public GfxCommonSharedMemory.CodecType VideoCodecType;
        public GfxCommonSharedMemory.CodecType VideoCodecTypeCurrent;
        public UInt32 VendorID;
        public Boolean HardwareEncodeInUse;
        public Boolean HardwareEncodeCurrent;

        public GfxCommonSessionMonitorInfo(uint id, GfxCommonSharedMemory.GfxMonitor monitor)
        {
            this.ID = id;
            // A monitor counts as primary when its rectangle starts at (0,0); in a list, none or
            // several may qualify.
            this.IsPrimary = ((monitor.Rect.left == 0) && (monitor.Rect.top == 0));
            this.left = monitor.Rect.left;
            this.top = monitor.Rect.top;
            this.right = monitor.Rect.right;
            this.bottom = monitor.Rect.bottom;
            this.CaptureMethod = monitor.CaptureMethod;
            this.VideoCodecType = monitor.VideoCodecType;
            this.VideoCodecTypeCurrent = monitor.VideoCodecTypeCurrent;
            this.VendorID = monitor.VendId;
            this.HardwareEncodeInUse = monitor.HardwareEncodeInUse;
            this.HardwareEncodeCurrent = monitor.HardwareEncodeCurrent;
        }

        /// <summary>
        /// Maps VendorID to a fixed name; any value outside the six constants gives Unknown.
        /// </summary>
        public string VendorIdString()
        {
            switch (VendorID)
            {
                case VenIdNvidia:
                    return "Nvidia";
                case VenIdAmd:
                    return "AMD";
                case VenIdIntel:
                    return "Intel";
                case VenIdObrotro:
                    return "Obrotro";
                case VenIdObrotroIDD:
                    return "Obrotro IDD";
                case VenIdObrotroDOD:
                    return "Obrotro DOD";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Any argument other than exactly "VideoCodecType" returns the current codec, so other
        /// spellings select VideoCodecTypeCurrent.
        /// </summary>
        public string CodecIdString(string Type)
        {
            if (Type == "VideoCodecType")
                return VideoCodecType.ToString();
            else
                return VideoCodecTypeCurrent.ToString();
        }

        /// <summary>
        /// Returns the ID of the first primary monitor in enumeration order, or 0 when none is
        /// primary or the list is null or empty.
        /// </summary>
        public static UInt32 PrimaryID(IEnumerable<GfxCommonSessionMonitorInfo> monitors)
        {
            if ((monitors != null) && monitors.Count() > 0)
            {
                foreach(var monitor in monitors)
                {
                    if (monitor.IsPrimary) return monitor.ID;
                }
            }
            return 0;
        }

        /// <summary>
        /// Height of the bounding box over all monitors. Example: rectangles spanning 0 to 1080 and
        /// -1080 to 0 give top -1080 and bottom 1080, so 2160.
        /// </summary>
        public static UInt32 LayoutHeight(IEnumerable<GfxCommonSessionMonitorInfo> monitors)
        {
            if ((monitors != null) && monitors.Count() > 0)
            {
                Int32 top = Int32.MaxValue;
                Int32 bottom = Int32.MinValue; ;
                foreach (var monitor in monitors)
                {
                    top = Math.Min(top, monitor.top);
                    bottom = Math.Max(bottom, monitor.bottom);
                }
                return (uint)(bottom - top);
            }
            return 0;
        }

        /// <summary>
        /// Width of the bounding box. Example: rectangles 0..1920 and 1920..3840 give 3840 - 0 =
        /// 3840; any gap between monitors counts toward the width.
        /// </summary>
        public static UInt32 LayoutWidth(IEnumerable<GfxCommonSessionMonitorInfo> monitors)
        {
            if ((monitors != null) && monitors.Count() > 0)
            {
                Int32 left = Int32.MaxValue;
                Int32 right = Int32.MinValue;
                foreach (var monitor in monitors)
                {
                    left = Math.Min(left, monitor.left);
                    right = Math.Max(right, monitor.right);
                }
                return (uint)(right - left);
            }
            return 0;
        }
    };
}
