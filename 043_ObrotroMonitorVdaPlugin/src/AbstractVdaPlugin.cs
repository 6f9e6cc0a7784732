namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Obrotro.Monitor.Pipeline;
    using Obrotro.Monitor.Common;

    /// <summary>
    /// This is the class for VDA Plugin
    /// </summary>
    public abstract class AbstractVdaPlugin : MultithreadedCollectionQueue<IDataContainer>
    {
        /// <summary>
        /// RegisterCommandReceiver.
        /// </summary>
        /// <param name="commandReceiver">
        /// Object reference to the abstract class CommandReceiver.
        /// </param>
        public static void RegisterCommandReceiver(CommandReceiver commandReceiver)
        {
            // Only OnSynchronousCommand is wired to the command queue.
            CommandQueue.RegisterProcessSynchronousMessageDelegate(commandReceiver.OnSynchronousCommand);
            PluginLog.TraceMsg("Broker event handler registered");
        }

        /// <summary>
        /// DeregisterCommandReceiver.
        /// </summary>
        /// <param name="commandReceiver">
        /// Object reference to the abstract class CommandReceiver.
        /// </param>
        public static void DeregisterCommandReceiver(CommandReceiver commandReceiver)
        {
            // Only logs. The delegate registered above stays attached.
            PluginLog.TraceMsg("Broker event handler unregistered");
        }

        /// <summary>
        /// RegisterSessionEventListener.
        /// </summary>
        /// <param name="sessionEventListener">
        /// Object reference to the abstract class SessionEventListener.
        /// </param>
        public static void RegisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            // Register LogonEventHandler
            SessionNotifications.RegisterLogonEventHandler(sessionEventListener.OnLogon);

            // Register PrepareSession event handler
            SessionNotifications.RegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);

            // Register RegistrationEvent handler
            SessionNotifications.RegisterRegistrationEventHandler(sessionEventListener.OnVdaRegistration);
            
            // Register ValidateSessionEvent handler
            SessionNotifications.RegisterValidateSessionEventHandler(sessionEventListener.OnVdaValidateSession);
            PluginLog.TraceMsg("Session event handlers registered");
        }

        /// <summary>
        /// DeregisterSessionEventListener.
        /// </summary>
        /// <param name="sessionEventListener">
        /// Object reference to the abstract class SessionEventListener.
        /// </param>
        public static void DeregisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            // Deregister LogonEventHandler
            SessionNotifications.DeRegisterLogonEventHandler(sessionEventListener.OnLogon);

            // Deregister PrepareSession event handler
            SessionNotifications.DeRegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);

            // Deregister RegistrationEvent handler
            SessionNotifications.DeRegisterRegistrationEventHandler(sessionEventListener.OnVdaRegistration);

            // Deregister ValidateSessionEvent handler
            SessionNotifications.DeRegisterValidateSessionEventHandler(sessionEventListener.OnVdaValidateSession);

            PluginLog.TraceMsg("Session event handlers unregistered");
        }
    }
}
