namespace Obrotro.Monitor.InterService
{

    /// <summary>
    /// Wraps access to a VirtualSiteFeatureCheck instance, the site information passed to each
    /// IMonitorFeatureCheck call.
    /// </summary>
    public interface IVirtualSiteFeatureCheck
    {
        /// <summary>
        /// Gets the VirtualSiteFeatureCheck class instance that contains Site information.
        /// </summary>
        VirtualSiteFeatureCheck FeatureCheck { get; }
    }
}
