/*
 * Lists client drive mapping data as WMI instances: one per mapped drive in each session, or one
 * per session with drive ID 0 when it has no drives. Each enumerator first rebuilds the static
 * CDMSessionDrives snapshot, then asks it for each session's drive list and calls the bind
 * constructor with session and drive ID. The constructor passes that same snapshot on to CDM, so
 * instances built during one enumeration share one drive table. A failed snapshot leaves the field
 * null, and CDM receives it as is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_CDM_Enum")]
    internal class Obrotro_VirtualChannel_CDM_Enum : Obrotro_VirtualChannel_CDM_Base
    {
        /// <summary>
        /// Static and replaced at the start of every enumeration, so a bind made outside one gets
        /// whatever the latest enumeration left, or null if none has run.
        /// </summary>
        private static CDMSessionDrives _sessions;

        /// <summary>
        /// 0 is what the enumerators pass when a session has no drives.
        /// </summary>
        private uint _driveID;

        [ManagementBind]
        public Obrotro_VirtualChannel_CDM_Enum(SessionIdentifier sessionIdentifier, uint driveID)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            _sessionIdentifier = sessionIdentifier;
            _driveID = driveID;
            try
            {
                _cdm = new CDM(_sessionIdentifier, _driveID, _sessions);
                _vc = _cdm;
                // CDM is kept as _cdm for the CDM probes and as the generic _vc, whose LastError
                // becomes this instance's error.
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                trace.Except(ex);
            }
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // The iterator body runs lazily, so the snapshot is taken when the caller starts
                // enumerating, not when EnumerateIds is called.
                _sessions = new CDMSessionDrives();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                _sessions = null;
            }

            bool sessionFound = false;
            Session[] sessions = Sessions.Instance.GetSessions();
            if (sessions != null && sessions.Length > 0)
            {
                sessionFound = true;
                foreach (Session session in sessions)
                {
                    // Without a snapshot every session takes the drive-0 branch, so sessions still
                    // appear.
                    List<CDMSessionDriveInfo> drives = (_sessions != null) ? _sessions.GetDrivesForSession(session.ID) : null;
                    if (drives != null && drives.Count > 0)
                    {
                        foreach (CDMSessionDriveInfo drive in drives)
                        {
                            yield return (new Obrotro_VirtualChannel_CDM_Enum(new SessionIdentifier(session.ID, session.Key), drive.ID));
                        }
                    }
                    else
                    {
                        yield return (new Obrotro_VirtualChannel_CDM_Enum(new SessionIdentifier(session.ID, session.Key), 0));
                    }
                }
            }

            // sessionFound stays false only when GetSessions returned null or no sessions; then
            // the current session is returned once with drive 0.
            if (!sessionFound)
            {
                yield return (new Obrotro_VirtualChannel_CDM_Enum(Sessions.Instance.CurrentSessionIdentifier, 0));
            }
            // Reached only when the caller consumes the whole sequence.
            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(uint sessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                _sessions = new CDMSessionDrives();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                _sessions = null;
            }

            // Unlike the parameterless overload, a failed snapshot here yields no instance.
            if (_sessions != null)
            {
                // The key is used whatever ConvertIDToKey returns; drives are looked up by the ID
                // alone.
                Guid? sessionKey = SessionHelper.ConvertIDToKey((int) sessionID);
                List<CDMSessionDriveInfo> drives = _sessions.GetDrivesForSession(sessionID);
                if (drives != null && drives.Count > 0)
                {
                    foreach (CDMSessionDriveInfo drive in drives)
                    {
                        yield return (new Obrotro_VirtualChannel_CDM_Enum(new SessionIdentifier(sessionID, sessionKey), drive.ID));
                    }
                }
                else
                {
                    yield return (new Obrotro_VirtualChannel_CDM_Enum(new SessionIdentifier(sessionID, sessionKey), 0));
                }
            }

            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(string sessionKey)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                _sessions = new CDMSessionDrives();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                _sessions = null;
            }

            if (_sessions != null)
            {
                // A malformed key string makes the Guid constructor throw; a key that maps to no
                // session ID yields nothing.
                uint? sessionID = (uint?) SessionHelper.ConvertKeyToID(new Guid(sessionKey.ToUpper()));
                if (sessionID != null)
                {
                    List<CDMSessionDriveInfo> drives = _sessions.GetDrivesForSession((uint) sessionID);
                    if (drives != null && drives.Count > 0)
                    {
                        foreach (CDMSessionDriveInfo drive in drives)
                        {
                            yield return (new Obrotro_VirtualChannel_CDM_Enum(new SessionIdentifier(sessionID, sessionKey), drive.ID));
                        }
                    }
                    else
                    {
                        yield return (new Obrotro_VirtualChannel_CDM_Enum(new SessionIdentifier(sessionID, sessionKey), 0));
                    }
                }
            }

            trace.Exit();
        }

        [ManagementKey]
        public override uint SessionID
        {
            get
            {
                // A null ID is reported as 0.
                uint? id = _sessionIdentifier.ID;
                return ((id != null) ? (uint) id : 0);
            }
        }
    }
}
