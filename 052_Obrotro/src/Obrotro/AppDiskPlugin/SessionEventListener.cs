using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.AppDiskPlugin
{
    /// <summary>
    /// This class contains overridable methods for handling session-based events.
    /// </summary>
    /// <seealso cref="Obrotro.AppDiskPlugin.VdaPlugin.RegisterSessionEventListener"/>
    /// <seealso cref="Obrotro.AppDiskPlugin.VdaPlugin.DeregisterSessionEventListener"/>
    public abstract class SessionEventListener
    {
        /// <summary>
        /// Handles application kill event params
        /// </summary>
        /// <param name="appEventNotification"></param>
        public virtual void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
        }

        /// <summary>
        /// Handles application launch event
        /// </summary>
        /// <param name="appEventNotification"></param>
        public virtual void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
        }

        /// <summary>
        /// Handles connect event
        /// </summary>
        /// <param name="connectNotification"></param>
        public virtual void OnConnect(PluginConnectEventNotification connectNotification)
        {
        }

        /// <summary>
        /// Handles prepare session event
        /// </summary>
        /// <param name="prepareSessionNotification"></param>
        public virtual void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
        }

        /// <summary>
        /// Handles logon event
        /// </summary>
        /// <param name="sessionEventNotification"></param>
        public virtual void OnLogOn(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// Handles logon complete event
        /// </summary>
        /// <param name="sessionEventNotification"></param>
        public virtual void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// Handles session reconnect event
        /// </summary>
        /// <param name="sessionEventNotification"></param>
        public virtual void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// Handles session disconnect event
        /// </summary>
        /// <param name="sessionEventNotification"></param>
        public virtual void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// Handles logoff event
        /// </summary>
        /// <param name="sessionEventNotification"></param>
        public virtual void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// Handles session terminate event
        /// </summary>
        /// <param name="terminateNotification"></param>
        public virtual void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
        }
    }
}
