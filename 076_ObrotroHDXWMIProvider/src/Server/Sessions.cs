using System;
using System.Collections.Generic;
using System.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;
using Obrotro.Ica;

namespace Obrotro.WMIProvider.Server
{
    /// <summary>
    /// The sessions the provider reports: the current one is this process's session; the others are the
    /// ICA sessions the stack lists (see SessionHelper).
    /// </summary>
    public class Sessions
    {
        public static readonly Sessions Instance = new Sessions();

        public SessionIdentifier CurrentSessionIdentifier
        {
            get
            {
                int id = Process.GetCurrentProcess().SessionId;
                return new SessionIdentifier((uint)id, SessionHelper.ConvertIDToKey(id));
            }
        }

        /// <summary>
        /// xa where the stack runs multi-session, else xd.
        /// </summary>
        public SessionType CurrentSessionType
        {
            get
            {
                var vda = new VdaParametersAccessors(LockSetting.Registry, CacheSetting.NoCache);
                return (vda.SessionMode == BrokeredSessionMode.MultiSession) ? SessionType.xa : SessionType.xd;
            }
        }

        public Session[] GetSessions()
        {
            var sessions = new List<Session>();
            foreach (KeyValuePair<Guid, int> key in SessionHelper.SessionKeys())
            {
                sessions.Add(NewSession((uint)key.Value, key.Key));
            }
            return sessions.ToArray();
        }

        public Session GetSession(uint sessionID)
        {
            Guid? key = SessionHelper.ConvertIDToKey((int)sessionID);
            return (key == null) ? null : NewSession(sessionID, key);
        }

        private static Session NewSession(uint id, Guid? key)
        {
            return new Session { ID = id, Key = key, UserSID = new SessionParametersAccessors((int)id).UserSid };
        }
    }
}
