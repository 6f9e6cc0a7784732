/*
 * Builds monitor pipelines from a Unity container configuration, wires loggers and the virtual
 * site context into each one, then starts, stops and disposes them as a group. Setup loads the
 * configuration once per manager under a lock, resolves every IPipeline registration, configures
 * each pipeline, calls SetupDataflow and appends it to the list. Start and Stop walk that list in
 * order, so Setup must run first. Dispose stops the pipelines, disposes each one, and then
 * disposes the container under the same lock. A second Setup call reuses the container and appends
 * the newly resolved pipelines to the list again.
 */
namespace Obrotro.Monitor.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Threading;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Unity;
    using Microsoft.Practices.Unity.Configuration;

    /// <summary>
    /// A pipeline manager which orchestrates the creation of the multiple monitor pipelines. 
    /// </summary>
    public sealed class PipelineManager : IDisposable
    {
        /// <summary>
        /// Guards creation, loading and disposal of _container, so Setup and Dispose on different
        /// threads don't act on it at once.
        /// </summary>
        private readonly object _containerRoot = new object();

        /// <summary>
        /// Created by the first Setup call and set back to null by Dispose.
        /// </summary>
        private IUnityContainer _container;

        /// <summary>
        /// Only Setup adds to this list; Start, Stop and Dispose iterate it.
        /// </summary>
        private IList<IPipeline> _pipelines;

        private bool _disposed;

        /// <summary>
        /// Null when the parameterless constructor is used; Setup hands it to every pipeline and to
        /// its provider.
        /// </summary>
        private Obrotro.Monitor.Logic.MonitorVirtualSiteContextBase _virtualSiteContext;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="PipelineManager"/> class.
        /// </summary>
        public PipelineManager()
        {
            this._pipelines = new List<IPipeline>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PipelineManager" /> class.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        public PipelineManager(Obrotro.Monitor.Logic.MonitorVirtualSiteContextBase virtualSiteContext) : this()
        {
            this._virtualSiteContext = virtualSiteContext;
        }

        /// <summary>
        /// Gets the provider by name specified.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns>Based on the provider name specified returning respective provider instance.</returns>
        public Provider GetProviderByName(string providerName)
        {
            // Compares the argument with the pipeline's Name, case-sensitively, and returns that
            // pipeline's provider; the result is null if the provider isn't a Provider subclass.
            return (this._pipelines as List<IPipeline>).Find(x => x.Name.Equals(providerName)).Provider as Provider;
        }

        /// <summary>
        /// Sets up this instance.
        /// </summary>
        public void Setup()
        {
            // Passing both as null selects the default application configuration branch below.
            this.Setup(null, null);
        }

        /// <summary>
        /// Sets up this instance with given config path and config section.
        /// </summary>
        /// <param name="configFilePath">The config path.</param>
        /// <param name="configSection">The config section.</param>
        public void Setup(string configFilePath, string configSection)
        {
            IList<IPipeline> pipelines = null;

            // Only the container load and ResolveAll run under the lock; per-pipeline wiring runs
            // afterwards on the local list.
            lock (this._containerRoot)
            {
                // Configuration loads only once; later calls skip this block and just resolve
                // again.
                if (this._container == null)
                {
                    this._container = new UnityContainer();
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Loading Pipeline Configurations based on MS Unity");
                    // Only both empty takes the default branch; if just one is given, the checks
                    // below throw, e.g. ("app.config", null) throws ArgumentNullException for
                    // configSection.
                    if (string.IsNullOrEmpty(configFilePath) && string.IsNullOrEmpty(configSection))
                    {
                        this._container.LoadConfiguration();
                    }
                    else
                    {
                        // These checks use IsNullOrWhiteSpace while the test above uses
                        // IsNullOrEmpty, so "  " for both arguments reaches here and throws.
                        if (string.IsNullOrWhiteSpace(configFilePath))
                        {
                            throw new ArgumentNullException("configFilePath");
                        }

                        if (string.IsNullOrWhiteSpace(configSection))
                        {
                            throw new ArgumentNullException("configSection");
                        }

                        var fileMap = new ExeConfigurationFileMap();
                        fileMap.ExeConfigFilename = configFilePath;

                        var configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                        // A missing section casts to null, while a section of another type makes
                        // the cast throw InvalidCastException.
                        var section = (UnityConfigurationSection)configuration.GetSection(configSection);

                        this._container.LoadConfiguration(section);
                    }
                }

                pipelines = this._container.ResolveAll<IPipeline>().ToList();
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Loaded a total of {0} pipelines.", pipelines.Count());

            foreach (var pipeline in pipelines)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Setting up pipeline '{0}'.", string.IsNullOrWhiteSpace(pipeline.Name) ? "[Unnamed]" : pipeline.Name);

                // The loggers must be set before SetupDataflow, which calls MessageLogger; the
                // Pipeline setter also pushes them to Provider and Sinks, so those must already be
                // resolved.
                pipeline.MessageLogger = new Logger(StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg);
                pipeline.ErrorLogger = new Logger(StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr);

                pipeline.VirtualSiteContext = this._virtualSiteContext;
                // Set before SetupDataflow because RegisterSink passes this context to each
                // SinkManager when the virtual site manager is initialized.
                pipeline.Provider.VirtualSiteContext = this._virtualSiteContext;
                pipeline.SetupDataflow();
                // A pipeline is added only after its setup succeeds; an exception partway through
                // leaves the earlier pipelines in the list.
                this._pipelines.Add(pipeline);
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting data monitoring and collection.");

            foreach (var pipeline in this._pipelines)
            {
                // Pipeline.StartDataMonitor logs and swallows provider start errors, so with that
                // class one failing pipeline doesn't stop the rest from starting.
                pipeline.StartDataMonitor();
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Stopping data monitoring and collection.");

            foreach (var pipeline in this._pipelines)
            {
                pipeline.StopDataMonitor();
            }
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Handles the disposing.
        /// </summary>
        /// <param name="dispose">Whether to clean up resources</param>
        private void Dispose(bool dispose)
        {
            if (!this._disposed)
            {
                if (dispose)
                {
                    // Stopping first halts the providers before their pipelines dispose them.
                    this.Stop();

                    foreach (var pipeline in this._pipelines)
                    {
                        pipeline.Dispose();
                    }

                    // Takes the same lock as Setup, so a concurrent Setup can't load into a
                    // container that is being disposed.
                    lock (this._containerRoot)
                    {
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Disposing Unity Container from thread {0}", Thread.CurrentThread.ManagedThreadId);
                        if (this._container != null)
                        {
                            this._container.Dispose();
                            this._container = null;
                        }
                    }
                }

                // Set even when dispose is false; the public Dispose always passes true.
                this._disposed = true;
            }
        }
    }
}
