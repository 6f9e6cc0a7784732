namespace Obrotro.Monitor.Model.V1
{
    /// <summary>
    /// The path on which a connection failed (a failure summary's FailurePath; the read side casts the stored value).
    /// </summary>
    public enum FailurePath
    {
    }
}
