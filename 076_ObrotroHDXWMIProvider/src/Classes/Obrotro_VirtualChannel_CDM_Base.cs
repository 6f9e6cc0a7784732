/*
 * Exposes client drive mapping data to WMI as read-only probes on one managed entity. Each getter
 * reads the protected _cdm object that a derived class assigns, so this base class never fetches
 * data itself.
 */
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Client drive mapping probes: the drive policy, the drive settings of the ICA stack and the mapped
    /// drive that a derived class bound. Every property falls back to null, 0 or false without the data.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_CDM_Base")]
    internal class Obrotro_VirtualChannel_CDM_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Read on every probe access with no caching here, so a value assigned or replaced later
        /// shows up in the next query.
        /// </summary>
        protected CDM _cdm;

        [ManagementProbe]
        public bool Policy_AllowDriveRedir { get { return (_cdm != null) && _cdm.Policy.AllowDriveRedir; } }

        [ManagementProbe]
        public bool Policy_AllowFloppyDrives { get { return (_cdm != null) && _cdm.Policy.AllowFloppyDrives; } }

        [ManagementProbe]
        public bool Policy_AllowFixedDrives { get { return (_cdm != null) && _cdm.Policy.AllowFixedDrives; } }

        [ManagementProbe]
        public bool Policy_AllowNetworkDrives { get { return (_cdm != null) && _cdm.Policy.AllowNetworkDrives; } }

        [ManagementProbe]
        public bool Policy_AllowCdromDrives { get { return (_cdm != null) && _cdm.Policy.AllowCdromDrives; } }

        [ManagementProbe]
        public bool Policy_AllowRemoveableDrives { get { return (_cdm != null) && _cdm.Policy.AllowRemoveableDrives; } }

        [ManagementProbe]
        public bool Policy_AutoConnectDrives { get { return (_cdm != null) && _cdm.Policy.AutoConnectDrives; } }

        [ManagementProbe]
        public bool Policy_ReadOnlyMappedDrive { get { return (_cdm != null) && _cdm.Policy.ReadOnlyMappedDrive; } }

        [ManagementProbe]
        public bool Policy_UseAsyncWrites { get { return (_cdm != null) && _cdm.Policy.UseAsyncWrites; } }

        [ManagementProbe]
        public int Policy_LimitBw { get { return (_cdm != null) ? _cdm.Policy.LimitBw : 0; } }

        [ManagementProbe]
        public int Policy_LimitBwPercent { get { return (_cdm != null) ? _cdm.Policy.LimitBwPercent : 0; } }

        [ManagementProbe]
        public int Settings_CacheTimeout { get { return (_cdm != null) ? _cdm.CacheTimeout : 0; } }

        [ManagementProbe]
        public int Settings_RequestTimeout { get { return (_cdm != null) ? _cdm.RequestTimeout : 0; } }

        [ManagementProbe]
        public bool Settings_ExecuteFromMappedDrive { get { return (_cdm != null) && _cdm.ExecuteFromMappedDrive; } }

        [ManagementProbe]
        public uint Component_DriveID { get { return ((_cdm != null) && (_cdm.DriveInfo != null)) ? _cdm.DriveInfo.ID : 0; } }

        [ManagementProbe]
        public string Component_DriveNameOnClient { get { return ((_cdm != null) && (_cdm.DriveInfo != null)) ? _cdm.DriveInfo.NameOnClient : null; } }

        [ManagementProbe]
        public string Component_DriveType { get { return ((_cdm != null) && (_cdm.DriveInfo != null)) ? _cdm.DriveInfo.Type : null; } }

        [ManagementProbe]
        public string Component_DriveVolumeLabel { get { return ((_cdm != null) && (_cdm.DriveInfo != null)) ? _cdm.DriveInfo.VolumeLabel : null; } }
    }
}
