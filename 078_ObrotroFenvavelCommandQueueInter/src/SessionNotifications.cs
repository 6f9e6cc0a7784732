/*
 * Fans registration, connection, session and application events out to plugin callbacks. Internal
 * Notify methods wrap their arguments in a new notification object and raise the matching static
 * event. The public Register and DeRegister methods add and remove subscribers with += and -=.
 * Because the events are static, every subscriber in the process receives every notification of
 * its kind, and handlers run synchronously on the notifying thread in subscription order. An
 * exception thrown by one handler stops the remaining ones and propagates to the Notify caller.
 */
using System;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    #region EVENT_HANDLER_DELEGATES
    public delegate void RegistrationEventHandler(PluginRegistrationEventNotification registrationNotification);
    public delegate void ConnectEventHandler(PluginConnectEventNotification connectNotification);
    /// <summary>
    /// Logon, logon-complete, pre-logoff, disconnect and reconnect handlers share a notification
    /// that carries only the session key; terminate has its own type so it can add the reason code.
    /// </summary>
    public delegate void LogonEventHandler(PluginSessionEventNotification sessionEventNotification);
    public delegate void LogonCompleteEventHandler(PluginSessionEventNotification sessionEventNotification);
    public delegate void PrepareSessionEventHandler(PluginPrepareSessionEventNotification prepareSessioNotification);
    public delegate void AppLaunchEventHandler(PluginAppEventNotification appEventNotification);
    public delegate void AppKilledEventHandler(PluginAppEventNotification appEventNotification);
    public delegate void PreLogoffEventHandler(PluginSessionEventNotification sessionEventNotification);
    public delegate void DisconnectEventHandler(PluginSessionEventNotification sessionEventNotification);
    public delegate void TerminateEventHandler(PluginTerminateEventNotification terminateNotification);
    public delegate void ReconnectEventHandler(PluginSessionEventNotification sessionEventNotification);
    public delegate void ValidateSessionEventHandler(PluginValidateSessionEventNotification validateSessionEventNotification);
    #endregion EVENT_HANDLER_DELEGATES

    #region EVENT_HANDLERS

    /// <summary>
    /// Class containing handler methods for different types of events (e.g. logon/disconnect)
    /// in a session
    /// </summary>
    public static class SessionNotifications
    {
        /// <summary>
        /// Each event starts null and becomes null again when its last subscriber is removed, which
        /// is why every Notify method checks before invoking.
        /// </summary>
        private static event RegistrationEventHandler m_RegistrationEvent;
        private static event ConnectEventHandler m_ConnectEvent;

        private static event LogonEventHandler m_LogonEvent;
        private static event LogonCompleteEventHandler m_LogonCompleteEvent;

        private static event PrepareSessionEventHandler m_PrepareSessionEvent;

        private static event AppLaunchEventHandler m_AppLaunchEvent;
        private static event AppKilledEventHandler m_AppKilledEvent;

        private static event PreLogoffEventHandler m_PreLogoffEvent;
        private static event DisconnectEventHandler m_DisconnectEvent;
        private static event TerminateEventHandler m_TerminateEvent;
        private static event ReconnectEventHandler m_ReconnectEvent;
        private static event ValidateSessionEventHandler m_ValidateSessionEvent;

        /// <summary>
        /// Registration notifications carry only the new state, with no session key.
        /// </summary>
        internal static void NotifyRegistrationEvent(PluginRegistrationEvent regEvent)
        {
            PluginRegistrationEventNotification regNotification = new PluginRegistrationEventNotification() { RegistrationEvent = regEvent };
            if (m_RegistrationEvent != null) m_RegistrationEvent(regNotification);
        }

        internal static void NotifyConnectEvent(PluginProtocol pluginProtocol)
        {
            PluginConnectEventNotification connectNotification = new PluginConnectEventNotification() { Protocol = pluginProtocol };
            if (m_ConnectEvent != null) m_ConnectEvent(connectNotification);
        }

        /// <summary>
        /// Chooses the event by sessionEventType; ShadowConnect, ShadowDisconnect, Linger, Logoff
        /// and Undefined reach the default branch and raise nothing. reasonCode is read only for
        /// Terminate: Terminate with Logoff builds a notification holding the key and Logoff.
        /// </summary>
        internal static void NotifySessionEvent(Guid sessionKey, PluginSessionEvent sessionEventType, PluginTerminateReasonCode reasonCode)
        {
            switch (sessionEventType)
            {
                case PluginSessionEvent.Logon:
                    {
                        // All subscribers of one event receive this same instance, so changes one
                        // handler makes to it are seen by the handlers that run after it.
                        PluginSessionEventNotification logonEventNotification = new PluginSessionEventNotification() { SessionKey = sessionKey };
                        if (m_LogonEvent != null) m_LogonEvent(logonEventNotification);
                        break;
                    }
                case PluginSessionEvent.LogonComplete:
                    {
                        PluginSessionEventNotification logonCompleteEventNotification = new PluginSessionEventNotification() { SessionKey = sessionKey };
                        if (m_LogonCompleteEvent != null) m_LogonCompleteEvent(logonCompleteEventNotification);
                        break;
                    }
                case PluginSessionEvent.PreLogoff:
                    {
                        PluginSessionEventNotification prelogoffEventNotification = new PluginSessionEventNotification() { SessionKey = sessionKey };
                        if (m_PreLogoffEvent != null) m_PreLogoffEvent(prelogoffEventNotification);
                        break;
                    }
                case PluginSessionEvent.Disconnect:
                    {
                        PluginSessionEventNotification disconnectEventNotification = new PluginSessionEventNotification() { SessionKey = sessionKey };
                        if (m_DisconnectEvent != null) m_DisconnectEvent(disconnectEventNotification);
                        break;
                    }
                case PluginSessionEvent.Terminate:
                    {
                        PluginTerminateEventNotification terminateEventNotification = new PluginTerminateEventNotification() { SessionKey = sessionKey, TerminateReasonCode = reasonCode };
                        if (m_TerminateEvent != null) m_TerminateEvent(terminateEventNotification);
                        break;
                    }
                case PluginSessionEvent.Reconnect:
                    {
                        PluginSessionEventNotification reconnectEventNotification = new PluginSessionEventNotification() { SessionKey = sessionKey };
                        if (m_ReconnectEvent != null) m_ReconnectEvent(reconnectEventNotification);
                        break;
                    }
                // Session event types with no matching event are ignored rather than reported.
                default:
                    break;
            }
        }

        /// <summary>
        /// Both branches pass the same key and browser name and differ only in the event raised;
        /// Undefined raises nothing.
        /// </summary>
        internal static void NotifyAppEvent(Guid sessionKey, PluginAppEvent appEventType, String browserName)
        {
            switch (appEventType)
            {
                case PluginAppEvent.AppLaunch:
                    {
                        PluginAppEventNotification appEventNotification = new PluginAppEventNotification() { SessionKey = sessionKey, BrowserName = browserName };
                        if (m_AppLaunchEvent != null) m_AppLaunchEvent(appEventNotification);
                        break;
                    }
                case PluginAppEvent.AppKilled:
                    {
                        PluginAppEventNotification appEventNotification = new PluginAppEventNotification() { SessionKey = sessionKey, BrowserName = browserName };
                        if (m_AppKilledEvent != null) m_AppKilledEvent(appEventNotification);
                        break;
                    }
                default:
                    break;

            }
        }

        /// <summary>
        /// Copies every argument unchanged into one notification, including the succeeded flag, so
        /// subscribers also hear about failed preparations.
        /// </summary>
        internal static void NotifyPrepareSessionEvent(Guid sessionKey,
                                        bool reconnect,
                                        String domainName,
                                        String user,
                                        String token,
                                        Boolean succeeded)
        {
            PluginPrepareSessionEventNotification prepareSessionEventNotification = new PluginPrepareSessionEventNotification()
            {
                SessionKey = sessionKey,
                IsReconnect = reconnect,
                Domain = domainName,
                UserName = user,
                LaunchToken = token,
                Success = succeeded
            };
            if (m_PrepareSessionEvent != null) m_PrepareSessionEvent(prepareSessionEventNotification);
        }

        /// <summary>
        /// The timestamp and validation result are passed through as given, with no conversion or
        /// check here.
        /// </summary>
        internal static void NotifyValidateSessionEvent(Guid sKey,
                                        PluginValidateTicketExchangeResult isVal,
                                        DateTime valRespTimeStamp,
                                        bool isReconn)
        {
            PluginValidateSessionEventNotification validateSessionEventNotification = new PluginValidateSessionEventNotification()
            {
                SessionKey = sKey,
                IsValidated = isVal,
                ValidationResponseTimeStamp = valRespTimeStamp,
                IsReconnect = isReconn
            };
            if (m_ValidateSessionEvent != null) m_ValidateSessionEvent(validateSessionEventNotification);
        }

        /// <summary>
        /// Adding the same handler twice makes it run twice per event; adding null leaves the event
        /// unchanged.
        /// </summary>
        public static void RegisterRegistrationEventHandler(RegistrationEventHandler handler)
        {
            m_RegistrationEvent += handler;
        }

        public static void RegisterConnectEventHandler(ConnectEventHandler handler)
        {
            m_ConnectEvent += handler;
        }

        public static void RegisterLogonEventHandler(LogonEventHandler handler)
        {
            m_LogonEvent += handler;
        }

        public static void RegisterLogonCompleteEventHandler(LogonCompleteEventHandler handler)
        {
            m_LogonCompleteEvent += handler;
        }

        /// <summary>
        /// Prepare-session subscribers receive domain, user name and launch token along with the
        /// session key and reconnect flag.
        /// </summary>
        public static void RegisterPrepareSessionEventHandler(PrepareSessionEventHandler handler)
        {
            m_PrepareSessionEvent += handler;
        }

        /// <summary>
        /// Launch subscribers get whatever browser name string the notifier passed, which may be
        /// null.
        /// </summary>
        public static void RegisterAppLaunchEventHandler(AppLaunchEventHandler handler)
        {
            m_AppLaunchEvent += handler;
        }

        public static void RegisterAppKilledEventHandler(AppKilledEventHandler handler)
        {
            m_AppKilledEvent += handler;
        }

        public static void RegisterPreLogoffEventHandler(PreLogoffEventHandler handler)
        {
            m_PreLogoffEvent += handler;
        }

        public static void RegisterDisconnectEventHandler(DisconnectEventHandler handler)
        {
            m_DisconnectEvent += handler;
        }

        /// <summary>
        /// Only terminate subscribers receive a reason code; other session handlers see just the
        /// key.
        /// </summary>
        public static void RegisterTerminateEventHandler(TerminateEventHandler handler)
        {
            m_TerminateEvent += handler;
        }

        public static void RegisterReconnectEventHandler(ReconnectEventHandler handler)
        {
            m_ReconnectEvent += handler;
        }

        /// <summary>
        /// Validation subscribers receive Allow, Deny, Unlicensed or Undefined in IsValidated, plus
        /// the response timestamp and reconnect flag.
        /// </summary>
        public static void RegisterValidateSessionEventHandler(ValidateSessionEventHandler handler)
        {
            m_ValidateSessionEvent += handler;
        }

        /// <summary>
        /// Removal needs an equal delegate, meaning the same method and target; removing one never
        /// added does nothing, and a handler added twice must be removed twice.
        /// </summary>
        public static void DeRegisterRegistrationEventHandler(RegistrationEventHandler handler)
        {
            m_RegistrationEvent -= handler;
        }

        public static void DeRegisterConnectEventHandler(ConnectEventHandler handler)
        {
            m_ConnectEvent -= handler;
        }

        public static void DeRegisterLogonEventHandler(LogonEventHandler handler)
        {
            m_LogonEvent -= handler;
        }

        public static void DeRegisterLogonCompleteEventHandler(LogonCompleteEventHandler handler)
        {
            m_LogonCompleteEvent -= handler;
        }

        public static void DeRegisterPrepareSessionEventHandler(PrepareSessionEventHandler handler)
        {
            m_PrepareSessionEvent -= handler;
        }

        public static void DeRegisterAppLaunchEventHandler(AppLaunchEventHandler handler)
        {
            m_AppLaunchEvent -= handler;
        }

        public static void DeRegisterAppKilledEventHandler(AppKilledEventHandler handler)
        {
            m_AppKilledEvent -= handler;
        }

        public static void DeRegisterPreLogoffEventHandler(PreLogoffEventHandler handler)
        {
            m_PreLogoffEvent -= handler;
        }

        public static void DeRegisterDisconnectEventHandler(DisconnectEventHandler handler)
        {
            m_DisconnectEvent -= handler;
        }

        public static void DeRegisterTerminateEventHandler(TerminateEventHandler handler)
        {
            m_TerminateEvent -= handler;
        }

        public static void DeRegisterReconnectEventHandler(ReconnectEventHandler handler)
        {
            m_ReconnectEvent -= handler;
        }

        /// <summary>
        /// Like every DeRegister method, this affects only later notifications, because a Notify
        /// already running keeps invoking the delegate list it read before the removal.
        /// </summary>
        public static void DeRegisterValidateSessionEventHandler(ValidateSessionEventHandler handler)
        {
            m_ValidateSessionEvent -= handler;
        }
    }
    #endregion EVENT_HANDLERS
}
