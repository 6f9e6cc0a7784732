using System;
using Obrotro.RalveVan;
using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Logs session lifecycle events and passes prepare, logon, registration and validation data to
    /// shared static state.
    /// </summary>
    public class VdaSessionEventListener : SessionEventListener
    {
        /// <summary>
        /// OnAppKilled event handler.
        /// </summary>
        public override void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
            PluginLog.TraceMsg("OnApplicationKilled: [SessionKey=" + appEventNotification.SessionKey + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        /// <summary>
        /// OnAppLaunched event.
        /// </summary>
        public override void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
            PluginLog.TraceMsg("OnApplicationLaunched: [SessionKey=" + appEventNotification.SessionKey + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        /// <summary>
        /// Handles the PreareSession event notification.
        /// </summary>
        /// <param name="prepareSessionNotification">PrepareSessionNotification object that contains prepareSession parameters.</param>
        public override void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
            // The launch token is replaced with a fixed mask so it is never written to the log.
            PluginLog.TraceMsg("OnPrepareSession: [SessionKey=" + prepareSessionNotification.SessionKey + ", UserName=" + prepareSessionNotification.UserName + ", Domain=" + prepareSessionNotification.Domain + ", IsReconnect=" + prepareSessionNotification.IsReconnect.ToString() + ", LaunchToken=xxxx, Success=" + prepareSessionNotification.Success.ToString() + "]");
            
            // Set the static State
            PrepareSessionDetails recvdPrepSessionNotification = new PrepareSessionDetails(prepareSessionNotification.UserName, prepareSessionNotification.IsReconnect);
            
            // The prepare details are keyed by the session key string. OnLogon later looks them up
            // with the same string form.
            EventWatcher.PrepareSession(prepareSessionNotification.SessionKey.ToString(), recvdPrepSessionNotification);
        }

        /// <summary>
        /// Handles the OnLogon event notification.
        /// </summary>
        /// <param name="sessionEventNotification">SessionNotification object that contains Logon event parameters.</param>
        public override void OnLogon(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLog.TraceMsg("OnLogon: [SessionKey=" + sessionEventNotification.SessionKey + "]");
            
            EventWatcher.UpdateSession(sessionEventNotification.SessionKey.ToString());
        }

        /// <summary>
        /// Handles the OnLogonComplete event notification.
        /// </summary>
        /// <param name="sessionEventNotification">SessionNotification object that contains Logon event parameters.</param>
        public override void OnLogonComplete(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLog.TraceMsg("OnLogonComplete: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// Handles the OnConnect event notification.
        /// </summary>
        /// <param name="connectNotification">ConnectEventNotification object that contains Connect event parameters.</param>
        public override void OnConnect(PluginConnectEventNotification connectNotification)
        {
            PluginLog.TraceMsg("OnConnect: [Protocol=" + connectNotification.Protocol + "]");
        }

        /// <summary>
        /// Handles the OnDisconnect event notification
        /// </summary>
        /// <param name="sessionEventNotification">SessionNotification object that contains Disconnect event parameters.</param>
        public override void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLog.TraceMsg("OnDisconnect: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// Handles the OnReconnect event notification.
        /// </summary>
        /// <param name="sessionEventNotification">SessionNotification object that contains Reconnect event parameters.</param>
        public override void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLog.TraceMsg("OnReconnect: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// Handles the OnLogOff event notification.
        /// </summary>
        /// <param name="sessionEventNotification"> SessionNotification object that contains Logoff event parameters.</param>
        public override void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
            PluginLog.TraceMsg("OnLogOff: [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// Handles the OnTerminateSession event notification.
        /// </summary>
        /// <param name="terminateNotification">TerminateNotification object that contains Terminate session event parameters.</param>
        public override void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
            PluginLog.TraceMsg("OnTerminateSession: [SessionKey=" + terminateNotification.SessionKey + ", TerminateReasonCode=" + terminateNotification.TerminateReasonCode + "]");
        }

        /// <summary>
        /// Handles the OnVdaRegistration event notification.
        /// </summary>
        /// <param name="registrationNotification">RegistrationNotification eventArgs containing VdaRegistration Notification parameters.</param>
        public override void OnVdaRegistration(PluginRegistrationEventNotification registrationNotification)
        {
            PluginLog.TraceMsg("OnVdaRegistration: [RegistrationEvent=" + registrationNotification.RegistrationEvent + "]");

            // Any event other than 'on' marks the agent as unregistered.
            CommandQueueSink.VdaRegistered = registrationNotification.RegistrationEvent == PluginRegistrationEvent.Registered;

            if (CommandQueueSink.VdaRegistered)
            {
                // Does nothing if nothing has subscribed to RegistrationEvent.
                // The sender is the listener and the event args are null.
                RegistrationEvent?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Event that is invoked after Vda Registration
        /// </summary>
        public static event EventHandler RegistrationEvent;

        public override void OnVdaValidateSession(PluginValidateSessionEventNotification validateSessionEventNotification)
        {
            PluginLog.TraceMsg("OnVdaValidateSession: [SessionKey=" + validateSessionEventNotification.SessionKey.ToString() + ", IsReconnect=" + validateSessionEventNotification.IsReconnect.ToString() + "]");
            // Keeps only the latest validation timestamp and reconnect flag for each session key.
            // Later events overwrite earlier ones.
            CommandQueueSink.SessionValidationTimestamp.AddOrUpdate(validateSessionEventNotification.SessionKey, Tuple.Create(validateSessionEventNotification.ValidationResponseTimeStamp, validateSessionEventNotification.IsReconnect), (key, oldValue) => Tuple.Create(validateSessionEventNotification.ValidationResponseTimeStamp, validateSessionEventNotification.IsReconnect));
        }
    }
}
