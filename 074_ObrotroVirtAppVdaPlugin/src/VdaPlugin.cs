using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.VirtApp.Vda.Plugin
{
    /// <summary>
    /// This is the interface utilized for VDA Plugin SDK for VDA runtime communication,
    /// that supports command message transmittion and session event tracking and respond.
    /// </summary>
    public class VdaPlugin
    {
        /// <summary>
        /// This method is for VDA Plugin to register command message event handler, such that
        /// VdaPlugin can send command message to complement VDA.
        /// </summary>
        /// <param name="commandReceiver">The external command message handler.</param>
        public void RegisterCommandReceiver(CommandReceiver commandReceiver)
        {
            Logger.LogEntry();
            try
            {
                // The delegate is bound to this instance, so deregistering needs the same
                // instance.
                CommandQueue.RegisterMessageFromBrokerEventHandler(commandReceiver.OnReceive);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// This method is for VDA Plugin to deregister command message event handler, such that
        /// VdaPlugin won't send command message to the external deregistered command handler.
        /// </summary>
        /// <param name="commandReceiver">The external command handler to be deregistered.</param>
        public void DeregisterCommandReceiver(CommandReceiver commandReceiver)
        {
            Logger.LogEntry();
            try
            {
                // Removal matches the delegate target, so a different receiver instance stays
                // registered.
                CommandQueue.DeRegisterMessageFromBrokerEventHandler(commandReceiver.OnReceive);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// This method is for VDA Plugin to register session event listener.
        /// VdaPlugin can then track the related session event and respond to session event.
        /// </summary>
        /// <param name="sessionEventListener">The external session event listener.</param>
        public void RegisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            Logger.LogEntry();
            try
            {
                // If any registration throws, the handlers registered before it stay registered.
                SessionNotifications.RegisterAppKilledEventHandler(sessionEventListener.OnApplicationKilled);
                SessionNotifications.RegisterAppLaunchEventHandler(sessionEventListener.OnApplicationLaunched);
                SessionNotifications.RegisterConnectEventHandler(sessionEventListener.OnConnect);
                SessionNotifications.RegisterDisconnectEventHandler(sessionEventListener.OnDisconnect);
                SessionNotifications.RegisterReconnectEventHandler(sessionEventListener.OnReconnect);
                SessionNotifications.RegisterLogonCompleteEventHandler(sessionEventListener.OnLogOnComplete);
                SessionNotifications.RegisterLogonEventHandler(sessionEventListener.OnLogOn);
                SessionNotifications.RegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);
                // OnLogOff fires on pre-logoff, before the logoff completes.
                SessionNotifications.RegisterPreLogoffEventHandler(sessionEventListener.OnLogOff);
                SessionNotifications.RegisterTerminateEventHandler(sessionEventListener.OnTerminateSession);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// This method is for VDA Plugin to deregister session event listener.
        /// VdaPlugin can then won't track the related session event which the external session event listener registers
        /// </summary>
        /// <param name="sessionEventListener">The external session event listener to be deregistered.</param>
        public void DeregisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            Logger.LogEntry();
            try
            {
                // Mirrors the registration list one for one, so every handler added there is
                // removed here.
                SessionNotifications.DeRegisterAppKilledEventHandler(sessionEventListener.OnApplicationKilled);
                SessionNotifications.DeRegisterAppLaunchEventHandler(sessionEventListener.OnApplicationLaunched);
                SessionNotifications.DeRegisterConnectEventHandler(sessionEventListener.OnConnect);
                SessionNotifications.DeRegisterDisconnectEventHandler(sessionEventListener.OnDisconnect);
                SessionNotifications.DeRegisterReconnectEventHandler(sessionEventListener.OnReconnect);
                SessionNotifications.DeRegisterLogonCompleteEventHandler(sessionEventListener.OnLogOnComplete);
                SessionNotifications.DeRegisterLogonEventHandler(sessionEventListener.OnLogOn);
                SessionNotifications.DeRegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);
                SessionNotifications.DeRegisterPreLogoffEventHandler(sessionEventListener.OnLogOff);
                SessionNotifications.DeRegisterTerminateEventHandler(sessionEventListener.OnTerminateSession);
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }
}
