/*
 * Defines holders for session user details and reads one session's user SID, user name and domain
 * from the machine registry. FindSessionDetails maps a session identifier to a session number
 * through a lookup value, then reads the user values from that session's Connection key. It
 * returns null at the first missing key, unparsable number or handled error, and closes every key
 * it opened.
 */
using Microsoft.Win32;
using System;
using System.Security;

namespace Obrotro.Monitor.VdaPlugin
{
    public class LogonSessionDetails
    {
        internal string userSid { get; set; }
        internal uint sessionNumber { get; set; }
        internal string userName { get; set; }
        internal string domainName { get; set; }
    }

    public class WatcherSessionDetails
    {
        public string userSid;
        public uint sessionNumber;
        public string sessionId { get; set; }
        public string userName { get; set; }
        public string domainName { get; set; }
        public DateTime DesktopReady { get; set; }
    }
    
    public class PrepareSessionDetails
    {
        public string userName;
        public string domainName;
        public bool isReconnect;
        public DateTime time;
        public bool isConsumed;

        /// <summary>
        /// Domain name and time stay at their defaults; isConsumed starts false.
        /// </summary>
        public PrepareSessionDetails(string userName, bool isReconnect)
        {
            this.userName = userName;
            this.isReconnect = isReconnect;
            this.isConsumed = false;
        }
    }

    public static class LogonMetricsUtil
    {
        public static LogonSessionDetails FindSessionDetails(string sessionId)
        {
            // Declared outside the try so the finally block can close whichever keys were opened.
            RegistryKey sessionKey = null;
            RegistryKey sessionsKey = null;
            RegistryKey sessionsKeyList = null;

            try
            {
                sessionsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\ICA\Session");

                if (sessionsKey == null)
                {
                    PluginLog.TraceMsg("FindSessionDetails for {0} failed to open sessions key {1}", sessionId, @"Software\Obrotro\ICA\Session");
                    return null;
                }

                sessionsKeyList = sessionsKey.OpenSubKey("CtxSessions");

                if (sessionsKeyList == null)
                {
                    PluginLog.TraceMsg("FindSessionDetails for {0} failed to open {1} key", sessionId, @"CtxSessions");
                    return null;
                }

                // The lookup value name wraps the identifier in braces, e.g. abc becomes {abc},
                // and its data is the session number.
                string sessionIdKey = "{" + sessionId + "}";

                object value = sessionsKeyList.GetValue(sessionIdKey);

                if (value == null)
                {
                    PluginLog.TraceMsg("FindSessionDetails for {0} failed to get session number", sessionId);
                    return null;
                }

                uint sessionNumber;

                // The stored value is turned into text and parsed, so both numeric and string
                // registry data work; a negative or non-numeric value fails here.
                if (!UInt32.TryParse(value.ToString(), out sessionNumber))
                {
                    PluginLog.TraceMsg("FindSessionDetails for {0} failed to parse session number {1}", sessionId, value.ToString());
                    return null;
                }

                // The session's key lies under the Session key, not under CtxSessions, e.g.
                // session number 3 opens 3\Connection.
                sessionKey = sessionsKey.OpenSubKey(sessionNumber.ToString() + @"\Connection");

                if (sessionKey == null)
                {
                    PluginLog.TraceMsg("FindSessionDetails for {0} failed to open this session's key", sessionId);
                    return null;
                }

                LogonSessionDetails sessionDetails = new LogonSessionDetails();
                sessionDetails.sessionNumber = sessionNumber;
                // A value of another registry type makes the cast throw InvalidCastException,
                // which returns null; an absent value just leaves the field null.
                sessionDetails.userSid = (string)sessionKey.GetValue("UserSid");
                sessionDetails.userName = (string)sessionKey.GetValue("UserName");
                sessionDetails.domainName = (string)sessionKey.GetValue("DomainName");

                return sessionDetails;

            }
            catch (InvalidCastException)
            {
                PluginLog.TraceMsg("FindSessionDetails for {0} failed to cast User details", sessionId);
                return null;
            }
            catch (SecurityException s)
            {
                PluginLog.TraceMsg("FindSessionDetails for {0} security exception\n{1}", sessionId, s);
                return null;

            }
            catch (UnauthorizedAccessException u)
            {
                PluginLog.TraceMsg("FindSessionDetails for {0} access exception\n{1}", sessionId, u);
                return null;
            }
            finally
            {
                // Keys are closed innermost first; exceptions other than the three caught above
                // still pass through here and propagate to the caller.
                if (sessionKey != null)
                    sessionKey.Close();
                if (sessionsKeyList != null)
                    sessionsKeyList.Close();
                if (sessionsKey != null)
                    sessionsKey.Close();
            }
        }
    }
}
