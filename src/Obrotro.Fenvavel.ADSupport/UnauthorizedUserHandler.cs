namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>Told of a caller that is none of the site's controllers.</summary>
    public delegate void UnauthorizedUserHandler(string controllerSid, string controllerName, string machineIP);
}
