/*
 * Abstracts delivery of a serialized payload string under a command name.
 */
namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public interface IVdaPayloadSender
    {
        void SendCommand(string commandName, string payload, bool urgent = false);
    }
}
