/*
 * Reports WebRTC redirection state for one session by combining three sources: base channel
 * initialization, multimedia group policy plus a machine registry switch, and per-session
 * connection data from shared memory. WebrtcSessionManager reads the shared memory of every
 * running session when it is constructed or when LoadSessions is called, and it keeps those
 * results. The Webrtc constructors load the policy. When a manager is passed and the registry
 * switch is on, they take this session's record and one matching connection from the manager.
 * Active derives On, Off or Unknown from the chosen session's connection list.
 */
#region Usings
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.ICA;
#endregion
namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Virtual channel for webrtc redirection
    /// </summary>
    class Webrtc : VirtualChannel
    {
        #region glolble variable
        /// <summary>
        /// The field is replaced only when null, so it stays an empty entry, and no event log is
        /// read for this channel.
        /// </summary>
        ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();
        #endregion
        #region Types
        /// <summary>
        /// Local set of group policy associated with webrtc vc
        /// </summary>
        public class _Policy
        {
            #region Public Properties
            public bool HTML5VideoRedirection { get; private set; }
            public bool WebBrowserRedirection { get; private set; }
            public bool MSTeamsRedirection { get; private set; }
            public bool EnableWebrtc { get; private set; }
            #endregion
            #region Public members
            /// <summary>
            /// Load webrtc vc policy based on session id
            /// </summary>
            /// <param name="sessionID">Session Id the vc is on</param>
            public void Load(UInt32 sessionID)
            {
                // The three redirection switches come from the session's multimedia policy.
                // EnableWebrtc comes from the registry instead, and if that read throws, the first
                // three switches are already set.
                MultiMediaAccessors multimediaPolicy = new MultiMediaAccessors((int)sessionID);
                HTML5VideoRedirection = multimediaPolicy.HTML5VideoRedirection;
                WebBrowserRedirection = multimediaPolicy.WebBrowserRedirection;
                MSTeamsRedirection = multimediaPolicy.MSTeamsRedirection;
                // Check seperate reg for legacy RTMU policy value
                EnableWebrtc = LoadWebrtcRegConfig();
            }
            #endregion
            #region Private members
            /// <summary>
            /// Check whether legacy RTMU feature is enabled via local registry
            /// </summary>
            /// <returns>true if the feature is enabled</returns>
            private bool LoadWebrtcRegConfig()
            {
                // The default is false, so a missing key, a missing value or any value other than
                // 1 leaves the feature disabled.
                bool isWebrtcEnabled = false;
                string keyPath = @"Software\Obrotro\HDXMediaStream\";
                string keyValName = "WebrtcDirectorIntegration";
                // On a 64-bit OS the 64-bit view is opened explicitly, so a 32-bit process reads
                // the native key and not the redirected one.
                RegistryKey masterSubKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(keyPath);
                if (masterSubKey != null)
                {
                    // The nullable int cast accepts only an integer value or no value; a string
                    // value makes it throw, and the exception leaves Load and reaches the
                    // constructor's catch.
                    int? rtmuRegSupported = (int?)masterSubKey.GetValue(keyValName);
                    if (rtmuRegSupported != null)
                    {
                        if (rtmuRegSupported == 1)
                        {
                            isWebrtcEnabled = true;
                        }
                        else
                        {
                            isWebrtcEnabled = false;
                        }
                    }
                }
                return isWebrtcEnabled;
            }
            #endregion
        }
        #endregion
        /// <summary>
        /// This field hides the inherited priority Policy. Base Init keeps loading the inherited
        /// one, while this field holds the WebRTC switches that Enabled and Active read.
        /// </summary>
        public _Policy Policy = new _Policy();
        #region Constructors
        public Webrtc(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                GetLastEventLogEntry();
                // No service name is passed, so ServiceStatus is not read for this channel; a
                // missing session ID falls back to 0.
                Init("Webrtc Redirection", "CTXMTOP", null, sessionIdentifier.ID ?? 0);
            }
            catch (Exception ex)
            {
                this.LastError = "Fail to intialize Webrtc configuration reader module: " + ex.Message;
                Tracer.Except(ex);
            }
            //Load policy
            try
            {
                Policy.Load(sessionIdentifier.ID ?? 0);
                // Enabled needs both the Teams redirection policy and the registry switch; for
                // example, policy on with a registry value of 0 gives false.
                _enabled = Policy.MSTeamsRedirection & Policy.EnableWebrtc;
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                Tracer.Except(ex);
            }
            Tracer.Exit();
        }

        /// <summary>
        /// This chains to the policy-loading constructor first, so Policy is already set when
        /// EnableWebrtc is checked below.
        /// </summary>
        public Webrtc(SessionIdentifier sessionIdentifier, Nullable<UInt32> processID, Nullable<UInt32> connID, WebrtcSessionManager sessionManager) : this(sessionIdentifier)
        {
            FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Without a manager, SessionInfo stays null and Active reports Unknown.
            if (sessionManager == null)
            {
                return;
            }
            try
            {
                //Load Sessions
                if (Policy.EnableWebrtc == true)
                {
                    // Both objects start empty and GetSession may leave them unchanged. With no
                    // matching session, SessionInfo then has an empty connection list and Active
                    // reports Off rather than Unknown.
                    WebrtcSessionInfo session = new WebrtcSessionInfo();
                    WebrtcConnData conn = new WebrtcConnData();

                    // A null processID or connID turns that filter off, so any connection passes
                    // it.
                    sessionManager.GetSession(sessionIdentifier.ID ?? 0, processID, connID, ref session, ref conn);
                    SessionInfo = session;
                    ConnInfo = conn;
                }
            }
            catch (Exception ex)
            {
                this.LastError = "Failed to intialize Webrtc: " + ex.Message;
                Tracer.Except(ex);
            }
            Tracer.Exit();
        }
        #endregion

        #region Public Properties
        public WebrtcSessionInfo SessionInfo { get; private set; }
        public WebrtcConnData ConnInfo { get; private set; }
        public ObrotroEventLogEntry LastEventLogEntry
        {
            get
            {
                return _logEntry;
            }
        }
        #endregion

        void GetLastEventLogEntry()
        {
            if (null == _logEntry)
            {
                _logEntry = new ObrotroEventLogEntry();
            }
        }

        /// <summary>
        /// "active" property : active when having 1 or more connections
        ///</summary>
        public override VirtualChannelActivity? Active
        {
            get
            {
                // Active is Unknown when the registry switch is off or no session data was loaded.
                // Otherwise one or more connections give On and zero connections give Off.
                if (!Policy.EnableWebrtc || SessionInfo == null || SessionInfo.conns == null)
                {
                    return VirtualChannelActivity.Unknown;
                }
                return (SessionInfo.conns.Count > 0) ? VirtualChannelActivity.On : VirtualChannelActivity.Off;
            }
        }
    }

    /// <summary>
    /// Class WebrtcSessionManager
    /// helper class to load/refresh webrtc sessions in the system
    /// </summary>
    public class WebrtcSessionManager
    {
        /// <summary>
        /// This holds a snapshot of each session's shared memory data, refreshed only by
        /// LoadSessions.
        /// </summary>
        private List<WebrtcSessionInfo> _sessions = new List<WebrtcSessionInfo>();

        public WebrtcSessionManager()
        {
            // Exceptions are swallowed so construction always succeeds; the list may then be empty
            // or partial.
            try
            {
                LoadSessions();
            }
            catch
            {
            }
        }
        public void LoadSessions()
        {
            FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The list is cleared first, so a failed or empty refresh leaves no stale sessions
            // behind.
            _sessions.Clear();

            // Iterate thru all running sessions to get the webrtc session info
            WebrtcSharedMemory webrtcSharedMem = new WebrtcSharedMemory();
            Session[] sessions = Sessions.Instance.GetSessions();
            if (sessions == null || sessions.Length == 0)
                return;
            // One shared memory object is reused. Each session is attached, read and then detached
            // in finally, so the next Attach starts clean, and a session that fails to attach or
            // read is skipped silently.
            foreach (Session session in sessions)
            {
                try
                {
                    // Attach to the AP's shared memory segment
                    webrtcSharedMem.Attach(session.ID);

                    // Get the correct webrtc data from the session.
                    WebrtcSessionInfo info = webrtcSharedMem.GetData();
                    // Sessions that return no data are left out of the list.
                    if (info != null)
                    {
                        _sessions.Add(info);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    webrtcSharedMem.Detach();
                }
            }
        }

        /// <summary>
        /// Takes the first session record with the given ID and, inside it, the first non-null
        /// connection that passes both optional filters. For processID 1200 and a null connID, the
        /// first connection with pid 1200 wins. The session is assigned even when no connection
        /// matches, and later records with the same ID are not examined. If no session matches,
        /// both ref arguments stay unchanged.
        /// </summary>
        public void GetSession(uint sessionID, Nullable<UInt32> processID, Nullable<UInt32> connID, ref WebrtcSessionInfo session, ref WebrtcConnData conn)
        {
            foreach (WebrtcSessionInfo currSession in _sessions)
            {
                if (currSession == null || currSession.SessionID != sessionID)
                    continue;
                session = currSession;

                foreach (WebrtcConnData currConn in currSession.conns)
                {
                    if (currConn == null
                        || (processID != null
                            && currConn.conninfo.pid != (uint)processID)
                        || (connID != null
                            && currConn.conninfo.id != (uint)connID)
                    )
                        continue;
                    conn = currConn;
                    return;
                }
                return;
            }
        }

        /// <summary>
        /// Unlike GetSession, this gathers the non-null connections of every record with the ID,
        /// and it returns an empty list when none match.
        /// </summary>
        public List<WebrtcConnData> GetConnectionsForSession(uint sessionID)
        {
            List<WebrtcConnData> conns = new List<WebrtcConnData>();
            foreach (WebrtcSessionInfo currSession in _sessions)
            {
                if (currSession == null || currSession.SessionID != sessionID)
                    continue;

                foreach (WebrtcConnData currConn in currSession.conns)
                {
                    if (currConn == null)
                        continue;
                    conns.Add(currConn);
                }
            }
            return conns;
        }
    }

    public class WebrtcSessionInfo
    {
        /// <summary>
        /// Session ID
        /// </summary>
        public UInt32 SessionID { get; set; }

        /// <summary>
        /// Indicates whether this session is in use
        /// </summary>
        public Boolean InUse { get; set; }
        /// <summary>
        /// Sequence number
        /// </summary>
        public uint SequenceNumber { get; set; }

        /// <summary>
        /// The list starts empty, which Active reports as Off.
        /// </summary>
        public List<WebrtcConnData> conns = new List<WebrtcConnData>();
    }

    public class WebrtcConnData
    {
        public bool inuse;
        public WebrtcConnInfo conninfo;
        public List<WebrtcVersionInfo> versions;
        public WebrtcCallInfo callinfo;
        /// <summary>
        /// Every reference member starts as a non-null empty object, so a fresh instance can be
        /// read without null checks.
        /// </summary>
        public WebrtcConnData()
        {
            inuse = false;
            conninfo = new WebrtcConnInfo();
            versions = new List<WebrtcVersionInfo>();
            callinfo = new WebrtcCallInfo();
        }
    }
}
