/*
 * Distinguishes a primary queue (0) from a secondary queue (1).
 */
namespace Obrotro.Monitor.VdaPlugin
{
    public enum QueueType
    {
        Primary = 0,
        Secondary = 1
    }
}
