/*
 * Lifecycle states numbered 0 to 29 in declaration order. Active comes first, so it is 0 and is
 * the default value. Unknown is 11, so a zeroed field reads as Active, not Unknown. The Session
 * constructor stores 0 through this ordering, so inserting a member would shift every later stored
 * number.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum LifecycleState
    {
        Active,
        Deleted,
        RequiresResolution,
        Stub,
        New,
        Unlicensed,
        Discovered,
        Untracked,
        Tracked,
        FailedConnect,
        FailedLaunch,
        Unknown,
        Terminated,
        TerminatedLogicaljob,
        Modified,
        Reserved,
        Terminal,
        Removed,
        HierarchyDiscovery,
        Normal,
        Disconnected,
        Loaded,
        Unloaded,
        Unregistered,
        ActiveProbe,
        Pending,
        Complete,
        ShutDown,
        Finished,
        Removing,
    }
}
