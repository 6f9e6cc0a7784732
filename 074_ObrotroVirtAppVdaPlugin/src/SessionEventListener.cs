/*
 * Base class for plugin code that reacts to session and application events; each handler is an
 * empty virtual, so a subclass overrides only the events it needs.
 * VdaPlugin.RegisterSessionEventListener subscribes all ten handlers at once and
 * DeregisterSessionEventListener removes them, so the same instance must be passed to both for the
 * removal to match.
 */
using System.Runtime.Serialization.Formatters.Binary;

using Microsoft.Win32;

using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.VirtApp.Vda.Plugin;

namespace Obrotro.VirtApp.Vda.Plugin
{
    public abstract class SessionEventListener
    {
        public virtual void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
        }

        public virtual void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
        }

        public virtual void OnConnect(PluginConnectEventNotification connectNotification)
        {
        }

        public virtual void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
        }

        public virtual void OnLogOn(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// VdaPlugin wires this handler to the pre-logoff notification.
        /// </summary>
        public virtual void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
        }

        public virtual void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
        }
    }
}
