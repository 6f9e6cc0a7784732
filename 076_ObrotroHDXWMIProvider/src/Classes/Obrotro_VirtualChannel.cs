/*
 * Base WMI class that reports channel state from a VirtualChannel object, which a subclass
 * constructor stores in _vc. Each probe checks _vc, and any nested object it uses, and returns a
 * fallback instead of throwing. This means an instance whose construction failed still answers:
 * false for the two flags, null for policy priority and service status, and the text of
 * VirtualChannelActivity.Unknown for activity and actual priority.
 */
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel")] // Base Class
    internal class Obrotro_VirtualChannel : Obrotro_Provider
    {
        #region Fields

        /// <summary>
        /// Subclass constructors assign this in the same statement as their typed field, such as
        /// _flash or _thinwire, so both refer to one object.
        /// </summary>
        protected VirtualChannel _vc;
        #endregion
        #region Read-Only Probes

        [ManagementProbe]
        public bool IsEnabled
        {
            get
            {
                if (_vc != null)
                {
                    return _vc.Enabled;
                }
                else
                {
                    return false;
                }
            }
        }

        [ManagementProbe]
        public bool IsPresent
        {
            get
            {
                if (_vc != null)
                {
                    return _vc.Present;
                }
                else
                {
                    return false;
                }
            }
        }

        [ManagementProbe]
        public string IsActive
        {
            get
            {
                // Active is tested against null before its ToString text is reported.
                if (_vc != null &&
                     _vc.Active != null)
                {
                    return _vc.Active.ToString();
                }
                else
                {
                    return VirtualChannelActivity.Unknown.ToString();
                }
            }
        }

        [ManagementProbe]
        public string Policy_Priority
        {
            get
            {
                if (_vc != null &&
                     _vc.Policy != null)
                {
                    return _vc.Policy.Priority.ToString();
                }
                else
                {
                    return null;
                }
            }
        }

        [ManagementProbe]
        public string Component_ActualPriority
        {
            get
            {
                // The fallback here is the Unknown activity name, the same text IsActive uses, and
                // not null.
                if (_vc != null &&
                     _vc.Component != null)
                {
                    return _vc.Component.ActualPriority.ToString();
                }
                else
                {
                    return VirtualChannelActivity.Unknown.ToString();
                }
            }
        }

        [ManagementProbe]
        public string ServiceStatus
        {
            get
            {
                if (_vc != null)
                {
                    return _vc.ServiceStatus.ToString();
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion
    }
}
