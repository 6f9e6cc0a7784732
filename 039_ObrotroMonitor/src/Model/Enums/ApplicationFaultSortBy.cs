namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Unknown 0 and Timestamp 1, then Id.
    /// </summary>
    public enum ApplicationFaultSortBy
    {
        Unknown,
        Timestamp,
        Id,
    }
}
