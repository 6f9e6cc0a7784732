namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the fields that a list of logon details can be sorted by.
    /// </summary>
    public enum LogOnDetailsSortBy
    {
        /// <summary>
        /// Values follow declaration order from Unknown at 0 to TotalLogOnDuration at 13.
        /// </summary>
        Unknown,
        UserName,
        DeliveryGroupName,
        MachineName,
        LogOnDate,
        Brokering,
        VMStart,
        HdxConnection,
        Authentication,
        Gpos,
        LogOnScripts,
        ProfileLoad,
        InteractiveSessions,
        TotalLogOnDuration,
    }
}
