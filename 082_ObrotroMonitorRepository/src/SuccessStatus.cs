namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The status that a machine command's response carries when the command ran (compared by name).
    /// </summary>
    public enum SuccessStatus
    {
        Success,
    }
}
