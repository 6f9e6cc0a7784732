/*
 * Logs each received plugin command, then sends its payload straight back to the broker.
 */
using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.AppDiskPlugin
{
    public class AppDiskPluginCommandReceiver : CommandReceiver
    {
        public override void OnReceive(PluginCommandQueueMessage command)
        {
            PluginLogFile.Log("Received Message:  [CommandName=" + command.CommandName + ", Payload=" + command.PayLoad + "]");
            // A command named PING is answered as REPLY_PING with the payload prefixed by ECHO.
            SendCommand("REPLY_" + command.CommandName, "ECHO: " + command.PayLoad);
        }
    }
}
