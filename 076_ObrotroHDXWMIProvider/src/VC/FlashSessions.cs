using System;
using System.Collections.Generic;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Snapshot of the Flash shared memory taken once at construction, indexed by session ID and
    /// HDX Flash version. Later changes in shared memory are not reflected.
    /// </summary>
    class FlashSessions
    {
        /// <summary>
        /// Keyed by session ID and HDX Flash version, so one session can hold separate entries for
        /// V1 and V2.
        /// </summary>
        Dictionary<key, FlashSessionInfo> _sessions = new Dictionary<key, FlashSessionInfo>();

        /// <summary>
        /// Constructor, loads the flash session data
        /// </summary>
        public FlashSessions()
        {
            // Any load failure is swallowed, leaving an empty or partly filled set. Every getter
            // then returns 0 or null for the missing sessions.
            try
            {
                LoadSessionsData();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Get data source from the mapped shared file
        /// </summary>
        void LoadSessionsData()
        {
            // Cleared first, so a reload never mixes old and new entries.
            _sessions.Clear();
            // attach to the shared memory
            FlashSharedMemory perfData = new FlashSharedMemory();
            try
            {
                // If the mapping cannot be opened, Attach leaves the buffer unset. GetData then
                // yields no entries and the set stays empty.
                perfData.Attach();

                // get the data
                perfData.GetData();

                FlashSharedMemory.CTXFLASH_SESSION_PROPERTIES[] sessionProps = perfData.SessionProperties;


                if (sessionProps != null)
                {
                    if (sessionProps.Length > 0)
                    {
                        foreach (FlashSharedMemory.CTXFLASH_SESSION_PROPERTIES sp in sessionProps)
                        {
                            //only record in used Flash session
                            // Slots that are not marked in use are skipped, so freed sessions are
                            // never reported.
                            if (sp.bInUse == 1)
                            {
                                FlashSessionInfo _session = null;
                                key _key = new key(sp.SessionId, sp.hdxFlashVersion);

                                // When shared memory holds two in-use slots with the same session
                                // and version, the first one wins and later ones are ignored.
                                if (!_sessions.TryGetValue(_key, out _session) || (_session == null))
                                {
                                    _session = new FlashSessionInfo()
                                    {
                                        SessionID = sp.SessionId,
                                        NumSubChannels = sp.numSubChannels,
                                        HDXFlashVersion = sp.hdxFlashVersion,

                                        ScriptingCallsBrowserToFlashPlayer = sp.scriptingCallsBrowserToFlashPlayer,
                                        ScriptingCallsFlashPlayerToBrowser = sp.scriptingCallsFlashPlayerToBrowser,

                                        SscfFetches = sp.sscfFetches,
                                        SscfBytes = sp.sscfBytes,

                                        ClientFlashVersion = new Version(
                                                                            (int)sp.clientFlashPlayerVersion.major,
                                                                            (int)sp.clientFlashPlayerVersion.minor,
                                                                            (int)sp.clientFlashPlayerVersion.build, 
                                                                            (int)sp.clientFlashPlayerVersion.revision).ToString()


                                    };

                                    // The dynamic blacklist needs the user's SID, so it is read
                                    // only when the session is known to the session list.
                                    // Otherwise DynamicBlackList stays null.
                                    Session s = Sessions.Instance.GetSession(sp.SessionId);
                                    if (s != null)
                                    {
                                        FlashRegistry registry = new FlashRegistry();
                                        List<string> URLList = registry.GetData(sp.SessionId, s.UserSID);
                                        if (URLList != null)
                                        {
                                            _session.DynamicBlackList = URLList.ToArray();
                                        }



                                    }

                                    _sessions[_key] = _session;


                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even when reading throws, so the mapped view and handle are always
                // released.
                perfData.Detach();
            }
        }

        /// <summary>
        /// Get the number of sub channels of a flash session
        /// </summary>
        /// <param name="sessionID">session ID</param>
        /// <param name="channel">HDX Flash version of the channel</param>
        /// <returns></returns>
        public int GetNumSubChannels(uint sessionID, uint channel)
        {
            int subChannelCount = 0;
            FlashSessionInfo session = null;
            key _key = new key(sessionID, channel);

            if (_sessions.TryGetValue(_key, out session) && (session != null))
            {
                subChannelCount = session.NumSubChannels;
            }
            return subChannelCount;
        }

        /// <summary>
        /// When an entry is found, the returned value equals channel, because the version is part
        /// of the key. Otherwise it returns 0.
        /// </summary>
        public uint GetHDXFlashVersion(uint sessionID, uint channel)
        {
            uint flashVersion = 0;
            FlashSessionInfo session = null;
            key _key = new key(sessionID, channel);

            if (_sessions.TryGetValue(_key, out session) && (session != null))
            {
                flashVersion = session.HDXFlashVersion;
            }
            return flashVersion;
        }

        public uint GetScriptingCallsBrowserToFlashPlayer(uint sessionID, uint channel)
        {
            uint cnt = 0;
            FlashSessionInfo session = null;
            key _key = new key(sessionID, channel);

            if (_sessions.TryGetValue(_key, out session) && (session != null))
            {
                cnt = session.ScriptingCallsBrowserToFlashPlayer;
            }
            return cnt;
        }

        public uint GetScriptingCallsFlashPlayerToBrowser(uint sessionID, uint channel)
        {
            uint cnt = 0;
            FlashSessionInfo session = null;
            key _key = new key(sessionID, channel);

            if (_sessions.TryGetValue(_key, out session) && (session != null))
            {
                cnt = session.ScriptingCallsFlashPlayerToBrowser;
            }
            return cnt;
        }

        public uint GetSscfFetches(uint sessionID, uint channel)
        {
            uint cnt = 0;
            FlashSessionInfo session = null;
            key _key = new key(sessionID, channel);

            if (_sessions.TryGetValue(_key, out session) && (session != null))
            {
                cnt = session.SscfFetches;
            }
            return cnt;
        }

        public ulong GetSscfBytes(uint sessionID, uint channel)
        {
            ulong cnt = 0;
            FlashSessionInfo session = null;
            key _key = new key(sessionID, channel);

            if (_sessions.TryGetValue(_key, out session) && (session != null))
            {
                cnt = session.SscfBytes;
            }
            return cnt;
        }

        /// <summary>
        /// Takes the first entry for the session, whatever its version. Dictionary enumeration
        /// order is not defined, so with both V1 and V2 entries either version string may be
        /// returned.
        /// </summary>
        public string GetClientFlashVersion(uint sessionID)
        {
            string version = null;
            foreach (var data in _sessions)
            {
                if (data.Key._sessionID == sessionID)
                {
                    version = data.Value.ClientFlashVersion;
                    break;
                }
            }
            return version;
        }

        /// <summary>
        /// Takes the first entry for the session, whatever its version, just like
        /// GetClientFlashVersion.
        /// </summary>
        public string[] GetDynamicBlacklist(uint sessionID)
        {
            string[] DynamicBlackList = null;
            foreach (var data in _sessions)
            {
                if (data.Key._sessionID == sessionID)
                {
                    DynamicBlackList = data.Value.DynamicBlackList;
                    break;
                }
            }
            return DynamicBlackList;
        }

        /// <summary>
        /// Session items
        /// </summary>
        public List<FlashSessionInfo> Items
        {
            get
            {
                // Returns a new list each call. Changing it does not affect the stored sessions.
                List<FlashSessionInfo> items = new List<FlashSessionInfo>();
                if (_sessions.Count > 0)
                {
                    items.AddRange(_sessions.Values);
                }
                return items;
            }
        }

        /// <summary>
        /// Lookup key compared by the default struct equality, which compares both fields.
        /// </summary>
        struct key
        {
            public uint _sessionID;

            public uint _channel;

            public key(uint sessionid, uint channel)
            {
                this._sessionID = sessionid;
                this._channel = channel;
            }
        }

    }

    class FlashSessionInfo
    {
        /// <summary>
        /// Session ID
        /// </summary>
        public uint SessionID { get; set; }

        /// <summary>
        /// Number of sub channels opened on the server
        /// </summary>
        public int NumSubChannels { get; set; }

        /// <summary>
        /// HDX Flash version definition:
        /// 
        /// ctxflash    HDX Flash V1         CtxMMPepperFlash_FlashV1 - win7 32, win7 64, winxp 32, win2k8 64, win2k8 32, win2k3 64, win2k3 32
        /// ctxflashV2  HDX Flash V2 + V1    CtxMMPepperFlash_FlashV2 - win7 64, winxp 32, win2k8 64, win2k8 32, win2k3 64, win2k3 32
        /// ctxfldotnet     
        /// ctxhtml5p   HDX Flash V2         CtxMMPepperFlash_FlashVHtml5 - win7 32, win7 64, winxp 32, win2k8 64, win2k8 32, win2k3 64, win2k3 32
        /// </summary>
        public uint HDXFlashVersion { get; set; }

        /// <summary>
        /// shadow buffer for browser->plugin calls
        /// </summary>
        public uint ScriptingCallsBrowserToFlashPlayer { get; set; }

        /// <summary>
        /// shadow buffer for plugin->browser calls
        /// </summary>
        public uint ScriptingCallsFlashPlayerToBrowser { get; set; }

        /// <summary>
        /// Number of fetches made to resource cache
        /// </summary>
        public uint SscfFetches { get; set; }

        /// <summary>
        /// Total amount of data downloaded from server
        /// </summary>
        public ulong SscfBytes { get; set; }

        /// <summary>
        /// The Flash version of the Windows operating system client. That is how the Flash version on a Windows operating system client in this session.
        /// </summary>
        public string ClientFlashVersion { get; set; }

        /// <summary>
        /// Server side content fetch - dynamic blacklist
        /// </summary>
        public string[] DynamicBlackList { get; set; }

    }
}
