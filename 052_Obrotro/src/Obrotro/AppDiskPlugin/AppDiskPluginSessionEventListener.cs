/*
 * Writes one plugin log line for each session and application lifecycle event it is notified of,
 * recording the session key and whichever other fields that notification carries. No state is kept
 * between calls and nothing is sent back, so the callbacks do not depend on one another or on the
 * order in which they arrive.
 */
using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.AppDiskPlugin
{
    public class AppDiskPluginSessionEventListener : SessionEventListener
    {
        public override void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
            // Killed and launched events both log the session key and browser name, so the two
            // lines for one application can be matched by key.
            PluginLogFile.Log("OnApplicationKilled: [SessionKey=" + appEventNotification.SessionKey + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        public override void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
            PluginLogFile.Log("OnApplicationLaunched: [SessionKey=" + appEventNotification.SessionKey + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        public override void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
            // The launch token is written as a fixed mask instead of its value, so this log line
            // never contains the token itself.
            PluginLogFile.Log("OnPrepareSession: [SessionKey=" + prepareSessionNotification.SessionKey + ", UserName=" + prepareSessionNotification.UserName + ", Domain=" 
                + prepareSessionNotification.Domain + ", IsReconnect=" + prepareSessionNotification.IsReconnect + ", LaunchToken=xxxx, Success=" + prepareSessionNotification.Success + "]");
        }
        public override void OnLogOn(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLogFile.Log("OnLogOn: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        public override void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLogFile.Log("OnLogOnComplete: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        public override void OnConnect(PluginConnectEventNotification connectNotification)
        {
            // Only the protocol is logged for a connect event; no session key is written here.
            PluginLogFile.Log("OnConnect: [Protocol=" + connectNotification.Protocol + "]");
        }

        public override void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLogFile.Log("OnDisconnect: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        public override void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLogFile.Log("OnReconnect: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        public override void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLogFile.Log("OnLogOff: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }
        public override void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
            // Besides the key, the reason code is logged, which no other callback in this listener
            // records.
            PluginLogFile.Log("OnTerminateSession: [SessionKey=" + terminateNotification.SessionKey + ", TerminateReasonCode=" + terminateNotification.TerminateReasonCode + "]");
        }

    }
}
