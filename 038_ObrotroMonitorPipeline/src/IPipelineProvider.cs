using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Pipeline

{
    /// <summary>
    /// Represents some data source provider that
    /// can push data contracts into a pipeline
    /// </summary>
    public interface IPipelineProvider : INamed,ILogger
    {
        /// <summary>
        /// Name of the owning pipeline, used to tag the data it pushes.
        /// </summary>
        string PipelineName { get; set; }
        /// <summary>
        /// Adds a sink whose EventHandler receives every container this provider emits.
        /// </summary>
        void RegisterSink(IPipelineSink sink);
        void StartDataMonitor();
        void StopDataMonitor();
        MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }
    }
}
