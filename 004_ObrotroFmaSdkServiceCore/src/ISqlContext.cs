using System;
using Obrotro.Fma.Sdk.SiteServices;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    /// <summary>
    /// Disposable, so it must be disposed once work on the connection is done.
    /// </summary>
    public interface ISqlContext : CommonCmdlets.ISqlContext, IDisposable
    {
        /// <summary>
        /// Identifier this service instance gets when it is registered at start.
        /// </summary>
        int ServiceUniqueIdentifier { get; }
        void Connect();

        /// <summary>
        /// Creates and initializes an instance of <see cref="ISiteServiceManager"/> for a virtual site,
        /// based on this or another instance. The returned instance shares the session with the original
        /// one.
        /// </summary>
        /// <param name="virtualSiteId">The id of the virtual site the new objects operate in.</param>
        /// <returns>The newly created site service manager for the specified virtual site.</returns>
        ISiteServiceManager CreateSiteServiceManager(Guid virtualSiteId);
    }
}
