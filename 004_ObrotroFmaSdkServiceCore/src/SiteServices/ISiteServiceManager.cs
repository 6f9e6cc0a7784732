namespace Obrotro.Fma.Sdk.SiteServices
{
    /// <summary>The site services of one virtual site, over the site database session of the service that created it.</summary>
    public interface ISiteServiceManager
    {
    }
}
