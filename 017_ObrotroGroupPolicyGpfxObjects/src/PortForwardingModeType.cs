namespace Obrotro.GroupPolicy.GpfxObjects.Schemas
{
    /// <summary>
    /// How the browser proxy routes requests (read from the WebBrowserRedirectionProxy policy).
    /// DISABLED, the default, routes nothing.
    /// </summary>
    public enum PortForwardingModeType
    {
        DISABLED,
        PACFILE,
        DIRECT,
        STATICCONFIGURATION
    }
}
