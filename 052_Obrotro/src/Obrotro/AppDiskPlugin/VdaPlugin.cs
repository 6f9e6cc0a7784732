using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.AppDiskPlugin
{
    /// <summary>
    /// This class offers key functionality that is shared across the
    /// AppDisk client Session Event Listener and MessageFromBroker Receiver.
    /// </summary>
    public abstract class VdaPlugin
    {
        /// <summary>
        /// Registers a listener for MessageFromBroker event.
        /// </summary>
        /// <param name="commandReceiver">The receiver to register.</param>
        /// <see cref="CommandReceiver.OnReceive"/>
        public static void RegisterCommandReceiver(CommandReceiver commandReceiver)
        {
            // Only the OnReceive method of this instance is attached; the receiver must stay the
            // same object for DeregisterCommandReceiver to detach it.
            CommandQueue.RegisterMessageFromBrokerEventHandler(commandReceiver.OnReceive);
        }

        /// <summary>
        /// Removes the listener for MessageFromBroker event.
        /// </summary>
        /// <param name="commandReceiver">The receiver to remove.</param>
        /// <see cref="CommandReceiver.OnReceive"/>
        public static void DeregisterCommandReceiver(CommandReceiver commandReceiver)
        {
            CommandQueue.DeRegisterMessageFromBrokerEventHandler(commandReceiver.OnReceive);
        }

        /// <summary>
        /// Registers a listener for the session-based events.
        /// </summary>
        /// <param name="sessionEventListener">The listener to register.</param>
        /// <see cref="SessionEventListener.OnApplicationKilled"/>
        /// <see cref="SessionEventListener.OnApplicationLaunched"/>
        /// <see cref="SessionEventListener.OnConnect"/>
        /// <see cref="SessionEventListener.OnPrepareSession"/>
        /// <see cref="SessionEventListener.OnLogOn"/>
        /// <see cref="SessionEventListener.OnLogOnComplete"/>
        /// <see cref="SessionEventListener.OnReconnect"/>
        /// <see cref="SessionEventListener.OnDisconnect"/>
        /// <see cref="SessionEventListener.OnLogOff"/>
        /// <see cref="SessionEventListener.OnTerminateSession"/>
        public static void RegisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            // Each handler is bound to this listener instance; deregistration must pass the same
            // instance so the removed delegates match the ones added here.
            SessionNotifications.RegisterAppKilledEventHandler(sessionEventListener.OnApplicationKilled);
            SessionNotifications.RegisterAppLaunchEventHandler(sessionEventListener.OnApplicationLaunched);
            SessionNotifications.RegisterConnectEventHandler(sessionEventListener.OnConnect);
            SessionNotifications.RegisterDisconnectEventHandler(sessionEventListener.OnDisconnect);
            SessionNotifications.RegisterReconnectEventHandler(sessionEventListener.OnReconnect);
            SessionNotifications.RegisterLogonCompleteEventHandler(sessionEventListener.OnLogOnComplete);
            SessionNotifications.RegisterLogonEventHandler(sessionEventListener.OnLogOn);
            SessionNotifications.RegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);
            // Logoff is wired to the pre-logoff notification, so OnLogOff runs before the session
            // ends, not after it.
            SessionNotifications.RegisterPreLogoffEventHandler(sessionEventListener.OnLogOff);
            // All ten events are registered every call, so registering one listener twice may add
            // each handler twice.
            SessionNotifications.RegisterTerminateEventHandler(sessionEventListener.OnTerminateSession);
        }

        /// <summary>
        /// Removes the listener for all the session-based events
        /// </summary>
        /// <param name="sessionEventListener">The listener to remove.</param>
        /// <see cref="SessionEventListener.OnApplicationKilled"/>
        /// <see cref="SessionEventListener.OnApplicationLaunched"/>
        /// <see cref="SessionEventListener.OnConnect"/>
        /// <see cref="SessionEventListener.OnLogOn"/>
        /// <see cref="SessionEventListener.OnLogOnComplete"/>
        /// <see cref="SessionEventListener.OnReconnect"/>
        /// <see cref="SessionEventListener.OnDisconnect"/>
        /// <see cref="SessionEventListener.OnLogOff"/>
        /// <see cref="SessionEventListener.OnTerminateSession"/>
        public static void DeregisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            // Removes handlers in the same set as registration; any event added to
            // RegisterSessionEventListener needs a matching removal here or the listener keeps
            // receiving it.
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
    }
}
