/*
 * Pairs a command name with a string payload, the unit carried both ways through CommandQueue's
 * queued and broadcast paths.
 */
using System;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    public class PluginCommandQueueMessage
    {
        public String CommandName { get; set; }
        public String PayLoad { get; set; }
        public PluginCommandQueueMessage(String cmdName, String msg)
        {
            CommandName = cmdName;
            PayLoad = msg;
        }
    }
}
