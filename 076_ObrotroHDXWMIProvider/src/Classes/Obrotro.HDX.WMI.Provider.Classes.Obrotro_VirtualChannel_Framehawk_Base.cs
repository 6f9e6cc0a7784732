/*
 * Defines the WMI properties for the Framehawk virtual channel, all read from the Component of the
 * protected Framehawk object a derived constructor sets. They cover session-wide values (state
 * flags, GPUs, frame rate, network figures), layout values computed over the whole monitor list by
 * GfxCommonSessionMonitorInfo, and per-monitor values. The per-monitor ones are virtual and read
 * Monitors[0] here; the enum class overrides them to read its own index. Every getter returns
 * null, 0 or false when the Framehawk object, its Component or, for monitor values, the Monitors
 * list is missing.
 */
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Framehawk_Base")]
    internal class Obrotro_VirtualChannel_Framehawk_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Null when construction failed; the enum class hands one such object to every monitor
        /// instance of a session.
        /// </summary>
        protected Framehawk _framehawk;

        [ManagementProbe]
        public bool Component_IsValid
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.IsValid : false; }
        }

        [ManagementProbe]
        public bool Component_Connected
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.Connected : false; }
        }

        [ManagementProbe]
        public bool Component_Enabled
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.Enabled : false; }
        }

        [ManagementProbe]
        public string Component_GPUs
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.GPUs : null; }
        }

        [ManagementProbe]
        public uint Component_MonitorLayout_Height
        {
            get
            {
                // Only a null list is caught here; an empty list is passed to the helper and its
                // result depends on LayoutHeight.
                if ((_framehawk == null) || (_framehawk.Component == null) || (_framehawk.Component.Monitors == null))
                {
                    return 0;
                }
                return GfxCommonSessionMonitorInfo.LayoutHeight(_framehawk.Component.Monitors);
            }
        }

        [ManagementProbe]
        public uint Component_MonitorLayout_Width
        {
            get
            {
                if ((_framehawk == null) || (_framehawk.Component == null) || (_framehawk.Component.Monitors == null))
                {
                    return 0;
                }
                return GfxCommonSessionMonitorInfo.LayoutWidth(_framehawk.Component.Monitors);
            }
        }

        [ManagementProbe]
        public uint Component_MonitorLayout_Count
        {
            get
            {
                if ((_framehawk == null) || (_framehawk.Component == null) || (_framehawk.Component.Monitors == null))
                {
                    return 0;
                }
                // The int Count is cast to uint, so two monitors read as 2 and a missing list as
                // 0.
                return (uint) _framehawk.Component.Monitors.Count;
            }
        }

        [ManagementProbe]
        public uint Component_MonitorLayout_PrimaryID
        {
            get
            {
                if ((_framehawk == null) || (_framehawk.Component == null) || (_framehawk.Component.Monitors == null))
                {
                    return 0;
                }
                // Computed by the helper over the whole list rather than read from a single entry.
                return GfxCommonSessionMonitorInfo.PrimaryID(_framehawk.Component.Monitors);
            }
        }

        /// <summary>
        /// Needs a non-empty list and reads entry 0 in this class.
        /// </summary>
        [ManagementProbe]
        public virtual uint Component_MonitorID
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].ID : 0;
            }
        }

        [ManagementProbe]
        public virtual bool Component_Monitor_IsPrimary
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].IsPrimary : false;
            }
        }

        [ManagementProbe]
        public virtual int Component_Monitor_Left
        {
            get
            {
                // The edges are the first monitor's raw values; no width or height is derived from
                // them here.
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].left : 0;
            }
        }

        [ManagementProbe]
        public virtual int Component_Monitor_Right
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].right : 0;
            }
        }

        [ManagementProbe]
        public virtual int Component_Monitor_Top
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].top : 0;
            }
        }

        [ManagementProbe]
        public virtual int Component_Monitor_Bottom
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].bottom : 0;
            }
        }

        [ManagementProbe]
        public virtual string Component_Monitor_CaptureMethod
        {
            get
            {
                // WMI receives the text that ToString produces for CaptureMethod.
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].CaptureMethod.ToString() : null;
            }
        }

        [ManagementProbe]
        public virtual string Component_Monitor_DisplayVendor
        {
            get
            {
                // The vendor text comes from the monitor's VendorIdString method.
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0)) ? _framehawk.Component.Monitors[0].VendorIdString() : null;
            }
        }

        [ManagementProbe]
        public uint Component_Fps
        {
            // Frame rate and the three network figures below fall back to 0, so a 0 reading can
            // mean a real zero or no data.
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.Fps : 0; }
        }

        [ManagementProbe]
        public int Component_NetworkLatency
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.Latency : 0; }
        }

        [ManagementProbe]
        public int Component_NetworkLoss
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.Loss : 0; }
        }

        [ManagementProbe]
        public int Component_NetworkBandwidth
        {
            get { return ((_framehawk != null) && (_framehawk.Component != null)) ? _framehawk.Component.Bandwidth : 0; }
        }
    }
}
