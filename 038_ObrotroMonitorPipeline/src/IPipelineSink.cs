using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// Represents a destination for pipeline data contracts
    /// </summary>
    public interface IPipelineSink : INamed, ILogger
    {
        /// <summary>
        /// Handler the provider calls for each pushed container.
        /// </summary>
        ProviderHandler EventHandler { get; }
        MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }
    }
}
