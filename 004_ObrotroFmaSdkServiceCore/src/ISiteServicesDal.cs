using Obrotro.Fma.Sdk.SiteServices;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public interface ISiteServicesDal
    {
        /// <summary>
        /// Creates and initializes an instance of <see cref="ISiteServiceManager"/> for the site.
        /// </summary>
        /// <returns>The newly created site service manager</returns>
        ISiteServiceManager CreateSiteServiceManager();

        /// <summary>
        /// Creates and initializes an instance of <see cref="ISiteServiceManager"/> for a virtual site,
        /// based on this or another instance. The returned instance shares the session with the original
        /// one.
        /// </summary>
        /// <param name="virtualSiteId">The id of the virtual site the new objects operate in.</param>
        /// <returns>The newly created site service manager for the specified virtual site.</returns>
        ISiteServiceManager CreateSiteServiceManager(System.Guid virtualSiteId);
    }
}
