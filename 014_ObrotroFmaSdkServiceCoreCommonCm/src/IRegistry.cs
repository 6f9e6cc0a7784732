namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using Obrotro.Fma.Sdk.Registry;

    /// <summary>
    /// The registry settings of the service's site data store connection (SiteDataStoreConnection reads them
    /// through TypeResolver).
    /// </summary>
    public interface IRegistry : IRegistrySettings
    {
    }
}
