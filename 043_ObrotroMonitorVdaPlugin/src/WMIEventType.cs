/*
 * The member names match WMI's intrinsic events for instance creation, deletion and modification.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    public enum WMIEventType
    {
        __InstanceCreationEvent = 1,
        __InstanceDeletionEvent = 2,
        __InstanceModificationEvent = 3,
    }
}
