namespace Obrotro.Authentication.UserCredentialServices.Security
{
    /// <summary>
    /// Security event ids. A refused private key operation is the agent's event 304.
    /// </summary>
    public enum Event : uint
    {
        PermissionDenied = 304
    }
}
