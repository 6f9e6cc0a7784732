/*
 * Publishes one Flash channel instance per session, with SessionID as the WMI key. Three
 * enumerators cover all sessions, one session ID, or one session key. Each enumerator first
 * replaces the shared static _sessions with a new FlashSessions, or with null if that throws.
 * Every instance constructor passes the current value into its Flash object, so instances built
 * during one enumeration share it. The enumerators are iterator methods, so their bodies,
 * including that reset, run only as the caller walks the results.
 */
using System;
using System.Collections;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Flash_Enum")] // Abstract Class
    internal class Obrotro_VirtualChannel_Flash_Enum : Obrotro_VirtualChannel_Flash_Base
    {
        #region Fields

        /// <summary>
        /// Shared by all instances and overwritten at the start of each enumeration. Constructors
        /// read whatever value it holds when they run.
        /// </summary>
        private static FlashSessions _sessions;

        #endregion
        #region Static Constructor

        static Obrotro_VirtualChannel_Flash_Enum()
        {
        }

        #endregion
        #region Reflection Constructors

        [ManagementBind]
        public Obrotro_VirtualChannel_Flash_Enum(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Stored before the try so the key and session probes work even if building Flash
            // fails.
            _sessionIdentifier = sessionIdentifier;
            try
            {
                // Passes the static FlashSessions, which may be null if the last enumerator failed
                // to create it.
                _vc = _flash = new Flash(_sessionIdentifier, _sessions);
                _logEntry = _flash.LastEventLogEntry;
                _lastError = _vc.LastError;
            }
            catch (Exception exn)
            {
                _lastError = exn.Message;
                trace.Except(exn);
            }
            trace.Exit();
        }

        #endregion
        #region Enumerators

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                _sessions = new FlashSessions();
            }
            catch (Exception exn)
            {
                trace.Except(exn);
                _sessions = null;
            }
            // The parameterless form continues even when _sessions is null, so it still yields
            // instances.
            Session[] sessions = Sessions.Instance.GetSessions();
            if (sessions != null && sessions.Length > 0)
            {
                foreach (Session currentSession in sessions)
                {
                    yield return new Obrotro_VirtualChannel_Flash_Enum(new SessionIdentifier(currentSession.ID, currentSession.Key));
                }
            }
            else
            {
                // With no session list, one instance for the current session is returned instead
                // of an empty result.
                yield return new Obrotro_VirtualChannel_Flash_Enum(Sessions.Instance.CurrentSessionIdentifier);
            }
            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(uint sessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                _sessions = new FlashSessions();
            }
            catch (Exception exn)
            {
                trace.Except(exn);
                _sessions = null;
            }
            // Unlike the parameterless form, this one yields nothing when FlashSessions could not
            // be created.
            if (_sessions != null)
            {
                // The uint ID is cast to int for the helper. The resulting key is passed on
                // whether or not the helper found one.
                Guid? sessionKey = SessionHelper.ConvertIDToKey((int)sessionID);
                yield return new Obrotro_VirtualChannel_Flash_Enum(new SessionIdentifier(sessionID, sessionKey));
            }
            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(string sessionKey)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                _sessions = new FlashSessions();
            }
            catch (Exception exn)
            {
                trace.Except(exn);
                _sessions = null;
            }
            if (_sessions != null)
            {
                // The key is uppercased and parsed as a Guid. A null or malformed string throws
                // here, during enumeration. Only a key that maps to a session ID yields an
                // instance, and the original string, not the parsed Guid, goes into the
                // identifier.
                uint? sessionID = (uint?)SessionHelper.ConvertKeyToID(new Guid(sessionKey.ToUpper()));
                if (sessionID != null)
                {
                    yield return new Obrotro_VirtualChannel_Flash_Enum(new SessionIdentifier(sessionID, sessionKey));
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Marks the session ID as this class's WMI key, using the same null-to-0 conversion as the
        /// base probe.
        /// </summary>
        [ManagementKey]
        public override uint SessionID
        {
            get 
            {
                uint? id = _sessionIdentifier.ID;
                return (id == null) ? 0 : (uint) id;
            }
        }

        #endregion
    }
}
