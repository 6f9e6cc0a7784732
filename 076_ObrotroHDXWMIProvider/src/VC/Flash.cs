using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using Obrotro.Common;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Reports one session's Flash redirection channel: which channel version was found, policy,
    /// per-session counters from shared memory, local IE and Flash versions, and the last Flash
    /// event log entry.
    /// </summary>
    internal class Flash : Obrotro.HDX.WMI.Provider.VC.VirtualChannel
    {
        private int _flashVersion = 0;

        private uint _sessionID;

        private Obrotro.HDX.WMI.Provider.VC.FlashSessions _sessions;

        /// <summary>
        /// Stays 0 when neither channel initializes. The counter lookups then use channel 0, which
        /// matches only entries whose hdxFlashVersion is 0.
        /// </summary>
        private uint _VCFound; //2 Flash v2: CtxFlashSvc - CTXFLS2, 1 Flash v1: CtxFlashSvc - CTXFLSH

        ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();

        /// <summary>
        /// Policy configuration
        /// </summary>
        public _Policy Policy = new _Policy();

        /// <summary>
        /// Constructor
        /// </summary>
        public Flash(Obrotro.WMIProvider.Server.SessionIdentifier sessionIdentifier, FlashSessions sessions)
        {
            // Each step below has its own try block, so one failure does not stop the later steps.
            // LastError keeps only the message of the last step that failed.
            FunctionTrace FuncTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _sessions = sessions;
            _sessionID = sessionIdentifier.ID.GetValueOrDefault();

            //
            // init service connection
            //
            try
            {
                // Runs before channel initialization, so LastEventLogEntry is filled even when no
                // Flash channel is present.
                this.GetLastEventLogEntry();
            }
            catch (Exception ex)
            {
                LastError = "Getting the Last EventLog failed: " + ex.Message;
                FuncTrace.Except(ex);
            }

            try
            {
                // The V2 channel is tried first. If it succeeds, the V1 attempt below is skipped
                // because Present is then true.
                Init("HDX MediaStream for Flash Data", "CTXFLS2", "CtxFlashSvc", sessionIdentifier.ID.GetValueOrDefault());
                _VCFound = 2;
            }
            catch (Exception ex)
            {
                LastError = "Flash V2 VC initialization failed: " + ex.Message;
                FuncTrace.Except(ex);

            }

            try
            {
                // Falls back to the V1 channel only when V2 did not initialize. If both fail,
                // _VCFound keeps its earlier value.
                if (Present == false)
                {
                    Init("HDX MediaStream for Flash Data", "CTXFLSH", "CtxFlashSvc", sessionIdentifier.ID.GetValueOrDefault());
                    _VCFound = 1;
                }
            }
            catch (Exception ex)
            {
                LastError = "Flash V1 VC initialization failed: " + ex.Message;
                FuncTrace.Except(ex);
            }

            try
            {
                // If policy loading throws, _enabled keeps whatever value it had before.
                Policy.Load(sessionIdentifier.ID.GetValueOrDefault());
                _enabled = Policy.Enabled;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                FuncTrace.Except(ex);
            }


            try
            {
                GetIEVersion();
                GetFlashPlayerVersion();
                // _VCFound is used as the channel part of the lookup key, so only counters from
                // entries whose hdxFlashVersion equals the channel found here are reported.
                // Example: with V2 found, an entry of session 3 with version 1 is ignored.
                NumSubChannels = (sessions != null) ? sessions.GetNumSubChannels(sessionIdentifier.ID.GetValueOrDefault(), this._VCFound) : 0;
                // If an entry is found, this equals _VCFound, because the lookup key already
                // includes the version. Otherwise it is 0.
                HDXFlashVersion = (sessions != null) ? sessions.GetHDXFlashVersion(sessionIdentifier.ID.GetValueOrDefault(), this._VCFound) : (uint)0;
                ScriptingCallsBrowserToFlashPlayer = (sessions != null) ? sessions.GetScriptingCallsBrowserToFlashPlayer(sessionIdentifier.ID.GetValueOrDefault(), this._VCFound) : (uint)0;
                ScriptingCallsFlashPlayerToBrowser = (sessions != null) ? sessions.GetScriptingCallsFlashPlayerToBrowser(sessionIdentifier.ID.GetValueOrDefault(), this._VCFound) : (uint)0;
                SscfFetches = (sessions != null) ? sessions.GetSscfFetches(sessionIdentifier.ID.GetValueOrDefault(), this._VCFound) : (uint)0;
                SscfBytes = (sessions != null) ? sessions.GetSscfBytes(sessionIdentifier.ID.GetValueOrDefault(), this._VCFound) : (ulong)0;
                // The client version and blacklist are looked up by session only, without the
                // channel, so they may come from an entry of another HDX Flash version.
                ClientFlashVersion = (sessions != null) ? sessions.GetClientFlashVersion(sessionIdentifier.ID.GetValueOrDefault()) : null;

                // Stays null when sessions is null, when the session has no in-use entry, or when
                // no URL list was read for it.
                DynamicBlackList = (sessions != null) ? sessions.GetDynamicBlacklist(sessionIdentifier.ID.GetValueOrDefault()) : null;
            }
            catch (Exception ex)
            {
                LastError = "Fail to intialize Flash configuration reader module: " + ex.Message;
                FuncTrace.Except(ex);
            }
            finally
            {
                FuncTrace.Exit();
            }
        }

        /// <summary>
        /// If the Internet Explorer key is missing, OpenSubKey returns null and the dereference
        /// throws. The exception is caught and IEVersion stays null.
        /// </summary>
        private void GetIEVersion()
        {
            FunctionTrace FuncTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    this.IEVersion = (string)key.GetValue("Version");
                }
            }
            catch (Exception ex)
            {
                LastError = "Failed to get IE version: " + ex.Message;
                FuncTrace.Except(ex);
            }
            finally
            {
                FuncTrace.Exit();
            }
        }

        /// <summary>
        /// FlashVersion is reset to an empty string first, so any failure below leaves it empty
        /// rather than null.
        /// </summary>
        private void GetFlashPlayerVersion()
        {
            this.FlashVersion = string.Empty;

            try
            {
                string keyPath = @"Typelib\{D27CDB6B-AE6D-11CF-96B8-444553540000}\1.0\0\win32";
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(keyPath))
                {
                    // Reads the key's default (unnamed) value as a file path, then takes the
                    // product version from that file's version resource. A missing key, a missing
                    // value or a missing file all throw and are caught below.
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo((string)key.GetValue((string)null));
                    this.FlashVersion = fileVersion.ProductVersion;
                }
            }
            catch (Exception ex)
            {
                LastError = "Failed to get Flash player version: " + ex.Message;
            }
        }

        /// <summary>
        /// Chooses the log and source by OS version. Versions above 6.0 use the dedicated Admin
        /// channel. The exact 5.0 with Service Pack 3 match uses the Application log with the new
        /// source name. Every other version uses the legacy reader with the old source name.
        /// </summary>
        private void GetLastEventLogEntry()
        {
            try
            {
                OperatingSystem os = System.Environment.OSVersion;
                // Version comparison treats components that are not set as lower than any set
                // component. So 6.0 with a build number, for example 6.0.6000, already counts as
                // greater than 6.0.
                if (os.Version > new Version(6, 0))
                {
                    _logEntry = ObrotroEventLog.GetLastEvent("Obrotro-Multimedia-Flash/Admin", "Obrotro-Multimedia-Flash");
                }
                else if (os.Version == new Version(5, 0) && os.ServicePack == "Service Pack 3")
                {
                    _logEntry = ObrotroEventLog.GetLastEvent("Application", "Obrotro-Multimedia-Flash");
                }
                else
                {
                    _logEntry = ObrotroEventLog.GetLastEventLogLegacy("Application", "Obrotro HDX MediaStream for Flash");
                }

                // Replaces a null result with an empty entry, so LastEventLogEntry is not null
                // after a successful lookup.
                if (_logEntry == null)
                {
                    _logEntry = new ObrotroEventLogEntry();
                }
            }
            catch (Exception ex)
            {
                LastError = "Failed to GetLastEventLogEntry: " + ex.Message;
            }
        }

        /// <summary>
        /// Number of sub channels opened on the server. A web browser (IE) page contains multiple flash elements will lead to the creation of mutlile sub channels.
        /// </summary>
        public int NumSubChannels { get; private set; }

        /// <summary>
        /// HDX Flash version definition between Broker Agent data and Multimedia Agent data:
        /// 
        /// Broker Agent      Feature                                        Multimedia Agent      Note
        /// Flash V2          Server-side content fetch + client redirect    Flash Version 2
        /// Flash V1          Client-side content redirect                   Flash Version 1
        /// n/a               vd3d plugin                                    n/a                   Once Flash session falls back to vd3d, it is not counted by the Broker Agent anymore.
        /// n/a               n/a                                            Flash Version -1      Flash on the client side service is broken.
        /// </summary>
        public uint HDXFlashVersion { get; private set; }

        /// <summary>
        /// shadow buffer for browser->plugin calls
        /// </summary>
        public uint ScriptingCallsBrowserToFlashPlayer { get; private set; }

        /// <summary>
        /// shadow buffer for plugin->browser calls
        /// </summary>
        public uint ScriptingCallsFlashPlayerToBrowser { get; private set; }

        /// <summary>
        /// Number of fetches made to resource cache
        /// </summary>
        public uint SscfFetches { get; private set; }

        /// <summary>
        /// Total amount of data downloaded from server
        /// </summary>
        public ulong SscfBytes { get; private set; }

        /// <summary>
        /// The Flash version of the Windows operating system client. That is how the Flash version on a Windows operating system client in this session.
        /// </summary>
        public string ClientFlashVersion { get; private set; }

        /// <summary>
        /// The list of remote URL addresses which have been detected to reveal compatibility issues.
        /// </summary>
        public string[] DynamicBlackList { get; private set; }



        /// <summary>
        /// Determine as a virtual channel is being accessed or not.
        /// </summary>
        public override VirtualChannelActivity? Active
        {
            get
            {
                // Activity depends only on the sub channel count. With no matching shared memory
                // entry, the count is 0 and the channel reports Inactive, never Unknown.
                return (NumSubChannels > 0) ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
            }
        }

        /// <summary>
        /// Adobe flash player version.
        ///  
        /// The version string is read from the version resource of the file registered for the Flash type library in the Windows Registry
        /// </summary>
        public string FlashVersion { get; private set; }

        /// <summary>
        /// Internet explorer version.
        /// The version string is read from Microsoft Windows Registry
        /// </summary>
        public string IEVersion { get; private set; }



        /// <summary>
        /// Last event record which is generated by Flash service to Operating System event viewer.
        /// </summary>
        public ObrotroEventLogEntry LastEventLogEntry
        {
            get
            {
                return _logEntry;
            }
        }

        /// <summary>
        /// Flash Player version.
        /// </summary>
        public int FlashPlayerVersion
        {
            get
            {
                lock (SyncRoot)
                {
                    return _flashVersion;
                }
            }
        }


        /// <summary>
        /// Subclass of policy configuration
        /// </summary>
        internal class _Policy
        {
            List<string> _perURLBlacklist = new List<string>();

            List<string> _serverSideContentFetchingURLs = new List<string>();

            List<string> _UrlColorList = new List<string>();

            List<string> _UrlCompatibilityList = new List<string>();

            /// <summary>
            /// Tells if the virtual channel is enabled
            /// </summary>
            public bool Enabled { get; private set; }

            /// <summary>
            /// Latency threshold
            /// </summary>
            public int LatencyThreshold { get; private set; }

            /// <summary>
            /// Enable/Disable logging
            /// </summary>
            public bool EnableLogging { get; private set; }

            /// <summary>
            /// List of URLs exclude Flash data acceleration at server side
            /// </summary>
            public string[] PerURLBlacklist
            {
                get
                {
                    // Returns a copy each time, so callers cannot change the stored list.
                    return _perURLBlacklist.ToArray();
                }
            }

            /// <summary>
            /// Server side content fetching URL list
            /// </summary>
            public string[] ServerSideContentFetchingURLs
            {
                get
                {
                    return _serverSideContentFetchingURLs.ToArray();
                }
            }

            public bool ServerSideContentFetchingConfigured
            {
                // True only when the policy whitelist has at least one URL.
                get { return (_serverSideContentFetchingURLs.Count > 0); }
            }


            /// <summary>
            /// Fallback to Download and Play
            /// when vd3d plugin does not work,
            /// only works when FlashV2 enabled.
            /// </summary>
            public bool IntelligentFallback
            {
                get;
                private set;
            }

            public string[] UrlColorList
            {
                get
                {
                    return _UrlColorList.ToArray();
                }
            }

            public string[] UrlCompatibilityList
            {
                get
                {
                    return _UrlCompatibilityList.ToArray();
                }
            }

            public string DefaultBehavior
            {
                get;
                private set;
            }

            /// <summary>
            /// Reads the Flash policy settings for the given session. Each list is cleared before
            /// refilling, so calling Load again replaces entries instead of adding duplicates. If
            /// reading throws partway, the fields already assigned keep their new values.
            /// </summary>
            public void Load(uint sessionID)
            {
                Obrotro.GroupPolicy.GpfxObjects.MultiMediaAccessors multimediaPolicy = new GroupPolicy.GpfxObjects.MultiMediaAccessors((int)sessionID);


                LatencyThreshold = multimediaPolicy.HDXFlashLatencyThreshold;
                Enabled = multimediaPolicy.HDXFlashEnable;
                EnableLogging = multimediaPolicy.HDXFlashEnableLogging;
                _serverSideContentFetchingURLs.Clear();

                foreach (string url in multimediaPolicy.HDXFlashServerSideContentFetchingWhitelist)
                {
                    _serverSideContentFetchingURLs.Add(url);
                }

                IntelligentFallback = multimediaPolicy.HDXFlashIntelligentFallback;

                _UrlColorList.Clear();

                foreach (string url in multimediaPolicy.HDXFlashUrlColorList)
                {
                    _UrlColorList.Add(url);
                }

                _UrlCompatibilityList.Clear();

                foreach (string url in multimediaPolicy.HDXFlashUrlCompatibilityList)
                {
                    _UrlCompatibilityList.Add(url);
                }

                // Stores the policy value's ToString text, not the value itself.
                DefaultBehavior = multimediaPolicy.HDXFlashDefaultBehavior.ToString();
            }
        }
    }


}
