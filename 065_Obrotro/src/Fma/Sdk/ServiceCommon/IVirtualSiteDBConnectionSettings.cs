namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using Obrotro.Fma.Sdk.Registry;

    /// <summary>The registry settings that hold a virtual site's database connection string.</summary>
    public interface IVirtualSiteDBConnectionSettings : IRegistrySettings
    {
    }
}
