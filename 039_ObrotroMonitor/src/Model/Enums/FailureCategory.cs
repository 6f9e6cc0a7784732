/*
 * Failure categories numbered 0 to 8, with Unknown at 0 as the default.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum FailureCategory
    {
        Unknown,
        Connection,
        Machine,
        FaultState,
        ConnectionFailure,
        Usage,
        MachineFailure,
        MachineFault,
        Hdx,
    }
}
