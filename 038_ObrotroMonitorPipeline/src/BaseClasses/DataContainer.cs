namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using System;
    using Diagnostics;
    using Diagnostics.Contracts;
    using Obrotro.Monitor.Logic;

    /// <summary>
    /// Generic class that deals with common information across all data containers.
    /// </summary>
    public class DataContainer : IDataContainer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataContainer"/> class.
        /// </summary>
        /// <param name="pipelineName">The pipeline name that owns this data container object.</param>
        /// <param name="providerName">The provider name that holds this data container class.</param>
        public DataContainer(string pipelineName, string providerName)
        {
            // Contract.Requires<TException> throws only when code contracts rewriting is enabled
            // at build time, so without it blank names pass through.
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(pipelineName), "invalid Pipeline name");
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(providerName), "invalid Provider name");

            this.PipelineName = pipelineName;
            this.ProviderName = providerName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataContainer" /> class.
        /// </summary>
        /// <param name="pipelineName">The pipeline name that owns this data container object.</param>
        /// <param name="providerName">The provider name hold this data container object</param>
        /// <param name="virtualSiteContext">The virtualsite context</param>
        public DataContainer(string pipelineName, string providerName, MonitorVirtualSiteContextBase virtualSiteContext) : this(pipelineName, providerName)
        {
            // This overload runs the checks in the overload it chains to before setting the
            // context.
            this.VirtualSiteContext = virtualSiteContext;
        }

        /// <summary>
        /// Gets the virtualsite context.
        /// </summary>
        public MonitorVirtualSiteContextBase VirtualSiteContext { get; private set; }

        #region  Information

        /// <summary>
        /// Gets or sets the PipelineName.
        /// </summary>
        /// <value></value>
        public string PipelineName { get; set; }

        /// <summary>
        /// Gets or sets the ProviderName.
        /// </summary>
        /// <value></value>
        public string ProviderName { get; set; }

        #endregion
    }
}
