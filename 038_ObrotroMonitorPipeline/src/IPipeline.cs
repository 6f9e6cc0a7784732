using System;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// Signature each sink exposes so a provider can push a data container to it.
    /// </summary>
    public delegate void ProviderHandler(object sender, IDataContainer payload);
    /// <summary>
    /// Represents a pipeline that takes data from a provider
    /// and passes it to one or more sinks
    /// </summary>
    public interface IPipeline : INamed, IDisposable, ILogger
    {
        /// <summary>
        /// Stops the provider feeding this pipeline.
        /// </summary>
        void StopDataMonitor();
        void StartDataMonitor();
        /// <summary>
        /// Wires the provider to the sinks; expected before StartDataMonitor.
        /// </summary>
        void SetupDataflow();
        IPipelineProvider Provider { get; set; }
        IPipelineSink[] Sinks { get; set; }
        MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }
    }
}
