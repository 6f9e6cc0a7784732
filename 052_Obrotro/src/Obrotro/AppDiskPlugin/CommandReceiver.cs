/*
 * Base for plugin command handlers: commands arrive through OnReceive, which does nothing unless
 * overridden, and replies go out through the static SendCommand.
 */
using System;
using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.AppDiskPlugin
{
    public abstract class CommandReceiver
    {
        public virtual void OnReceive(PluginCommandQueueMessage command)
        {
        }

        public static void SendCommand(string commandName, string payload, Boolean urgent = false)
        {
            CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage(commandName, payload), urgent);
        }
    }
}
