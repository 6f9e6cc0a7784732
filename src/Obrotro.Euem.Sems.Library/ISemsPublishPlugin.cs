using Obrotro.Euem.Sems.Library.MetricsPublishing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// A plug-in that the SEMS service loads to publish the session metrics it receives.
    /// </summary>
    public interface ISemsPublishPlugin
    {
        void Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config);
    }
}
