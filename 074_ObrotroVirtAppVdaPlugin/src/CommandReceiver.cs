/*
 * Base class for plugin code that takes broker command messages: OnReceive does nothing until
 * overridden, and VdaPlugin.RegisterCommandReceiver hooks it to the command queue.
 */
using System.Runtime.Serialization.Formatters.Binary;

using Microsoft.Win32;

using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.VirtApp.Vda.Plugin;

namespace Obrotro.VirtApp.Vda.Plugin
{
    public abstract class CommandReceiver
    {
        public virtual void OnReceive(PluginCommandQueueMessage command)
        {
        }

        public static void SendCommand(string commandName, string payload, bool urgent)
        {
            Logger.LogEntry();
            try
            {
                // The name and payload travel as one message, and the urgent flag goes straight to
                // the queue.
                CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage(commandName, payload), urgent);
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }
}
