/*
 * Defines an abstract base with one virtual handler per session or application event, each doing
 * nothing, so a subclass overrides only the events it needs and the rest are ignored.
 * AbstractVdaPlugin wires only OnLogon, OnPrepareSession, OnVdaRegistration and
 * OnVdaValidateSession into SessionNotifications, and removes the same four on deregistration; the
 * other handlers are not wired there.
 */
using Obrotro.RalveVan;
using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Monitor.VdaPlugin
{
    public abstract class SessionEventListener
    {
        /// <summary>
        /// OnAppKilled event handler.
        /// </summary>
        public virtual void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
        }

        /// <summary>
        /// OnAppLaunched event.
        /// </summary>
        public virtual void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
        }

        public virtual void OnConnect(PluginConnectEventNotification connectNotification)
        {
        }

        public virtual void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
        }

        public virtual void OnLogon(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnLogonComplete(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
        }

        /// <summary>
        /// The VdaSessionEventListener override sets CommandQueueSink.VdaRegistered from this
        /// notification and raises its static RegistrationEvent only when the agent reports
        /// Registered.
        /// </summary>
        public virtual void OnVdaRegistration(PluginRegistrationEventNotification registrationNotification)
        {
        }

        public virtual void OnVdaValidateSession(PluginValidateSessionEventNotification validateSessionEventNotification)
        {
        }
    }
}
