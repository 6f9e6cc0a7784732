/*
 * Lists client details as a keyed WMI class with one instance per session reported by
 * Sessions.Instance. Each enumerator works out a SessionIdentifier holding both ID and key and
 * hands it to the bind constructor, which builds a Client for that session. SessionID is the key
 * WMI uses to tell the instances apart.
 */
using System;
using System.Collections;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_Client_Enum")]
    internal class Obrotro_Client_Enum : Obrotro_Client_Base
    {
        [ManagementBind]
        public Obrotro_Client_Enum(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            _sessionIdentifier = sessionIdentifier;
            try
            {
                _client = new Client(_sessionIdentifier);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                trace.Except(ex);
            }

            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            // With no sessions reported, one instance for the current session is returned, so the
            // query never comes back empty.
            Session[] sessions = Sessions.Instance.GetSessions();
            if ((sessions != null) && (sessions.Length > 0))
            {
                foreach (Session session in sessions)
                {
                    yield return (new Obrotro_Client_Enum(new SessionIdentifier(session.ID, session.Key)));
                }
            }
            else
            {
                yield return (new Obrotro_Client_Enum(Sessions.Instance.CurrentSessionIdentifier));
            }
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(uint sessionID)
        {
            // The instance is yielded with whatever key ConvertIDToKey returns, including null.
            Guid? sessionKey = SessionHelper.ConvertIDToKey((int) sessionID);
            yield return (new Obrotro_Client_Enum(new SessionIdentifier(sessionID, sessionKey)));
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(string sessionKey)
        {
            // A string that is not a GUID makes the Guid constructor throw out of the enumerator;
            // a valid key with no matching session yields nothing.
            uint? sessionID = (uint?) SessionHelper.ConvertKeyToID(new Guid(sessionKey.ToUpper()));
            if (sessionID != null)
            {
                yield return (new Obrotro_Client_Enum(new SessionIdentifier(sessionID, sessionKey)));
            }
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
