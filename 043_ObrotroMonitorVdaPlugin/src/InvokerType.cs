/*
 * Names what triggers an action: a timer, an event, or the data sender.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    public enum InvokerType
    {
        Timer,
        Event,
        DataSender
    }
}
