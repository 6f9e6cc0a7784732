/*
 * Builds the drive-redirection view of one session from three sources: channel registration
 * through Init, per-session group policy loaded into the nested _Policy, and cached-drive settings
 * read from the registry into read-only properties. Each source is loaded in its own try block, so
 * a failure records LastError and the constructor moves on to the next source. The second
 * constructor runs the first, then asks a CDMSessionDrives instance for the session's drive data,
 * which Active uses to report whether any drives are present.
 */
namespace Obrotro.HDX.WMI.Provider.VC
{
    using Obrotro.GroupPolicy.Accessors;
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.ICA;
    using Obrotro.Utils.Diagnostics;  
    using System;
    using System.Management;
    using System.Reflection;

    /// <summary>
    /// Common Drive Manager
    /// </summary>
    internal class CDM : VirtualChannel
    {
        #region Static members

        #endregion Static members
        
        /// <summary>
        /// Created with the object so that Load can fill it in the constructor; if Load throws, it
        /// keeps its default values.
        /// </summary>
        public _Policy Policy = new _Policy();
        
        public CDM(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            #region Initialization

            try
            {
                // A null session ID is passed as 0, both here and to Policy.Load below.
                Init(
                    "Drive",
                    "CTXCDM ",
                    null,
                    sessionIdentifier.ID ?? 0);
            }
            catch (Exception e)
            {
                // Only the most recent failure's message survives, because each catch overwrites
                // LastError.
                LastError = e.Message;

                trace.Except(e);
            }

            #endregion

            #region Policy

            try
            {
                Policy.Load(sessionIdentifier.ID ?? 0);

                // _enabled is set only when Load succeeds; otherwise it keeps the value it already
                // held.
                _enabled = Policy.Allowed;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                trace.Except(e);
            }

            #endregion

            #region Registry

            try
            {
                // The registry is read with LockSetting.Registry and CacheSetting.Cache; unlike
                // the policy block, this read does not use the session ID.
                CDMSettingsAccessors registry = new CDMSettingsAccessors(LockSetting.Registry, CacheSetting.Cache);

                CacheFlags = registry.CacheFlags;
                CacheSize = registry.CacheSize;
                CacheTimeout = registry.CacheTimeout;
                ClientPrinterDisableMappingAtLogon = registry.ClientPrinterDisableMappingAtLogon;
                DirCacheTimeout = registry.DirCacheTimeout;
                DisableAsyncRead = registry.DisableAsyncRead;
                DisableAsyncWrite = registry.DisableAsyncWrite;
                ExecuteFromMappedDrive = registry.ExecuteFromMappedDrive;
                MaxNetCmds = registry.MaxNetCmds;
                PreferClientFloppy = registry.PreferClientFloppy;
                RemovableCacheTimeout = registry.RemovableCacheTimeout;
                RequestTimeout = registry.RequestTimeout;
            }
            catch (Exception e)
            {
                LastError = e.Message;

                trace.Except(e);
            }

            #endregion
            trace.Exit();
        }

        public CDM(SessionIdentifier sessionIdentifier, uint? driveID, CDMSessionDrives sessiondrives) : this(sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            #region Active

            // Without a drive source, SessionInfo and DriveInfo stay null and Active reports
            // Unknown.
            if (sessiondrives == null)
                return;
            try
            {
                CDMSessionInfo sessionInfo = new CDMSessionInfo();
                CDMSessionDriveInfo driveInfo = new CDMSessionDriveInfo();

                // Fresh objects are passed by ref, and whatever GetSession leaves in the two
                // variables is what gets stored.
                sessiondrives.GetSession(sessionIdentifier.ID ?? 0, driveID, ref sessionInfo, ref driveInfo);

                SessionInfo = sessionInfo;
                DriveInfo = driveInfo;    
                
            }
            catch (Exception e)
            {
                trace.Except(e);
                // This message replaces any LastError set by the chained constructor.
                LastError = "Failed to intialize CDM: " + e.Message;
            }
            trace.Exit();
            #endregion

        }
        public override VirtualChannelActivity? Active
        {
            // Reports Unknown when SessionInfo or its Drives list is null. Otherwise it reports
            // Active for one or more drives and Not_Active for an empty list.
            get { return (SessionInfo != null && SessionInfo.Drives != null) ? (VirtualChannelActivity?)(SessionInfo.Drives.Count > 0 ? (uint)VirtualChannelActivity.Active : (uint)VirtualChannelActivity.Not_Active) : VirtualChannelActivity.Unknown; }
        }
        #region Session drives
        


        public CDMSessionInfo SessionInfo { get; private set; }
        public CDMSessionDriveInfo DriveInfo { get; private set; }
        #endregion Session drives


        #region Policy

        /// <summary>
        /// These are filled from CDMSettingsAccessors in the constructor; if that read throws, any
        /// not yet assigned keep their defaults of 0 or false.
        /// </summary>
        public int CacheFlags { get; private set; }

        public int CacheSize { get; private set; }

        public int CacheTimeout { get; private set; }

        public bool ClientPrinterDisableMappingAtLogon { get; private set; }

        public int DirCacheTimeout { get; private set; }

        public bool DisableAsyncRead { get; private set; }

        public bool DisableAsyncWrite { get; private set; }

        public bool ExecuteFromMappedDrive { get; private set; }

        public int MaxNetCmds { get; private set; }

        public bool PreferClientFloppy { get; private set; }

        public int RemovableCacheTimeout { get; private set; }

        public int RequestTimeout { get; private set; }
        #endregion Policy
        #region Policy

        internal class _Policy
        {
            #region Fields


            #endregion Fields
            #region Properties


            public int LimitBw { get; private set; }

            public int LimitBwPercent { get; private set; }

            public bool AllowDriveRedir { get; private set; }

            public bool AllowFloppyDrives { get; private set; }

            public bool AllowFixedDrives { get; private set; }

            public bool AllowNetworkDrives { get; private set; }

            public bool AllowCdromDrives { get; private set; }

            public bool AllowRemoveableDrives { get; private set; }

            public bool AutoConnectDrives { get; private set; }

            public bool ReadOnlyMappedDrive { get; private set; }

            public bool UseAsyncWrites { get; private set; }

            /// <summary>
            /// Requires AllowDriveRedir plus at least one drive type. For example, AllowDriveRedir
            /// true with all five types false gives false, and so does any type true with
            /// AllowDriveRedir false. The bandwidth limits, AutoConnectDrives, ReadOnlyMappedDrive
            /// and UseAsyncWrites play no part.
            /// </summary>
            public bool Allowed
            {
                get
                {
                    bool result = false;

                    if (AllowDriveRedir)
                    {
                        if (AllowCdromDrives ||
                            AllowFixedDrives ||
                            AllowFloppyDrives ||
                            AllowNetworkDrives ||
                            AllowRemoveableDrives)
                        {
                            result = true;
                        }
                    }

                    return result;
                }
            }
            #endregion Properties


            /// <summary>
            /// Copies each value from VirtualChannelAccessors for the given session. An exception
            /// part way through leaves the earlier properties assigned and the later ones at their
            /// previous values.
            /// </summary>
            public void Load(uint sessionID)
            {
                VirtualChannelAccessors policy = new VirtualChannelAccessors((int)sessionID);

                LimitBw = policy.LimitCdmBw;
                LimitBwPercent = policy.LimitCdmBwPercent;
                AllowDriveRedir = policy.AllowDriveRedir;
                AllowFloppyDrives = policy.AllowFloppyDrives;
                AllowFixedDrives = policy.AllowFixedDrives;
                AllowNetworkDrives = policy.AllowNetworkDrives;
                AllowCdromDrives = policy.AllowCdromDrives;
                AllowRemoveableDrives = policy.AllowRemoveableDrives;
                AutoConnectDrives = policy.AutoConnectDrives;
                ReadOnlyMappedDrive = policy.ReadOnlyMappedDrive;
                UseAsyncWrites = policy.UseAsyncWrites;
            }
        }
        #endregion Policy
    }
}
