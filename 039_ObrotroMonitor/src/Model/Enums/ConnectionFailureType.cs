namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Connection failure type.
    /// </summary>
    public enum ConnectionFailureType
    {
        /// <summary>
        /// None.
        /// </summary>
        None = 0,

        /// <summary>
        /// Client connection failure.
        /// </summary>
        ClientConnectionFailure = 1,

        /// <summary>
        /// Machine failure.
        /// </summary>
        MachineFailure = 2,

        /// <summary>
        /// No capacity available.
        /// </summary>
        NoCapacityAvailable = 3,
        /// <summary>
        /// These members have no summaries, but their numbers are explicit.
        /// </summary>
        NoLicensesAvailable = 4,
        Configuration = 5,
        Undefined,
        All,
        Success,
        AllFailures,
        NotApplicable,
        NoConnection,
        AllConnectionFailures,
        UserMisconfigurationServerless,
    }
}
