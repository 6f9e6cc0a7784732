namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The failure codes of logons and connections that the failure queries name; each name is also the name of its
    /// message resource.
    /// </summary>
    public enum Codes
    {
        ELogonUnknownNeedCheck,
        UnknownError,
    }
}
