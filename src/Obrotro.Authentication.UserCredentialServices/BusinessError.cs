namespace Obrotro.Authentication.UserCredentialServices
{
    /// <summary>
    /// Why the FAS server refused a call.
    /// </summary>
    public enum BusinessError
    {
        NotSet,
        AccessDenied,
        UnknownHandle
    }
}
