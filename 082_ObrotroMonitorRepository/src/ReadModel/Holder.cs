namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The kind of error that a failure count holds.
    /// </summary>
    public enum Holder
    {
        ConnectionError,
    }
}
