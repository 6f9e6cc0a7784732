namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// How far back a caller's access to data reaches.
    /// </summary>
    public enum AccessRange
    {
        Last31Days,
        LastMonth,
    }
}
