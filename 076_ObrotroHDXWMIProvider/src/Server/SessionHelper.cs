using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Obrotro.WMIProvider.Server
{
    /// <summary>
    /// Maps session numbers to session keys through the ICA stack's list of sessions: under
    /// HKLM\Software\Obrotro\Ica\Session\CtxSessions each value is named by a session key ("{guid}") and
    /// holds that session's number.
    /// </summary>
    public static class SessionHelper
    {
        private const string CtxSessionsKey = @"Software\Obrotro\Ica\Session\CtxSessions";

        public static Guid? ConvertIDToKey(int sessionID)
        {
            foreach (KeyValuePair<Guid, int> session in SessionKeys())
            {
                if (session.Value == sessionID)
                {
                    return session.Key;
                }
            }
            return null;
        }

        public static int? ConvertKeyToID(Guid sessionKey)
        {
            foreach (KeyValuePair<Guid, int> session in SessionKeys())
            {
                if (session.Key == sessionKey)
                {
                    return session.Value;
                }
            }
            return null;
        }

        internal static IEnumerable<KeyValuePair<Guid, int>> SessionKeys()
        {
            var keys = new List<KeyValuePair<Guid, int>>();
            using (RegistryKey sessions = Registry.LocalMachine.OpenSubKey(CtxSessionsKey))
            {
                foreach (string name in (sessions == null) ? new string[0] : sessions.GetValueNames())
                {
                    Guid key;
                    int id;
                    if (Guid.TryParse(name, out key) && int.TryParse(Convert.ToString(sessions.GetValue(name)), out id))
                    {
                        keys.Add(new KeyValuePair<Guid, int>(key, id));
                    }
                }
            }
            return keys;
        }
    }
}
