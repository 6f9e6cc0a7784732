namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Maps the broker's session keys to Windows session numbers through the ICA stack's list of sessions:
    /// under HKLM\Software\Obrotro\Ica\Session\CtxSessions each value is named by a session key ("{guid}") and
    /// holds that session's number.
    /// </summary>
    public static class SessionUtil
    {
        public static uint ConvertBrokerSessionIdToWindowsSessionId(string brokerSessionId)
        {
            Guid key = Guid.Parse(brokerSessionId);
            using (RegistryKey sessions = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Ica\Session\CtxSessions"))
            {
                foreach (string name in (sessions == null) ? new string[0] : sessions.GetValueNames())
                {
                    Guid sessionKey;
                    if (Guid.TryParse(name, out sessionKey) && sessionKey == key)
                    {
                        return Convert.ToUInt32(sessions.GetValue(name));
                    }
                }
            }

            throw new ArgumentException("No Windows session has the broker session key " + brokerSessionId, "brokerSessionId");
        }
    }
}
