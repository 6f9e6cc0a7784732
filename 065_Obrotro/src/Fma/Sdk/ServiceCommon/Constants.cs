namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// The service's registry key, and the message header that carries a call's virtual site id (the header that
    /// the Inter-Service Manager adds to every call).
    /// </summary>
    internal static class Constants
    {
        internal const string SERVICE_REGISTRY_PATH = Settings.ServiceRegistryConstants.ConfigKey;

        internal const string VIRTUALSITEHEADERNAME = "VirtualSiteId";

        internal const string VIRTUALSITEHEADERNAMESPACE = "http://www.vendor.example/fmaplatform/VirtualSiteId";
    }
}
