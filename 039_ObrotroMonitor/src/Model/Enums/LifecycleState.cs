namespace Obrotro.Monitor.Model.Enums
{
    public enum LifecycleState
    {
        /// <summary>
        /// Active is 0, so a default LifecycleState value reads as active.
        /// </summary>
        Active,
        Deleted,
        RequiresResolution,
        Stub
    }
}
