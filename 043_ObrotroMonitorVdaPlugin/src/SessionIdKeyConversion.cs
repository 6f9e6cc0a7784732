namespace Obrotro.SessionIdKeyConversion
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Session number to session key, through the ICA stack's list of sessions: under
    /// HKLM\Software\Obrotro\Ica\Session\CtxSessions each value is named by a session key ("{guid}") and holds that
    /// session's number. An unknown session gives Guid.Empty.
    /// </summary>
    public static class SessionIdKeyConversion
    {
        public static Guid SessionIdToSessionKey(int sessionId)
        {
            using (RegistryKey sessions = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Ica\Session\CtxSessions"))
            {
                foreach (string name in (sessions == null) ? new string[0] : sessions.GetValueNames())
                {
                    if (Guid.TryParse(name, out Guid key) && Convert.ToString(sessions.GetValue(name)) == sessionId.ToString())
                    {
                        return key;
                    }
                }
            }

            return Guid.Empty;
        }
    }
}
