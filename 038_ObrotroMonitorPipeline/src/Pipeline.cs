namespace Obrotro.Monitor.Pipeline
{
    using System;
    using System.Linq;
    using Common;
    using Common.Extensions;
    using Obrotro.Monitor.Logic;

    /// <summary>
    /// Represents a pipeline, ie, the connection of a data provider with a set of
    /// data sinks. The Pipeline's purpose is to get
    /// data from the Provider and pass it along to the different sinks down the line.
    /// </summary>
    public class Pipeline : IPipeline
    {
        #region Internal members
        public Pipeline()
        {
            this.VirtualSiteContext = null;
        }

        private const string BrokerEventProvider = "BrokerEventProvider";

        private const string EventHubSink = "EventHubSink";
        
        private const string RalveVanEssentials = "AzureVDI";

        private const string XAXDFullEdition = "Full";

        private const string XAXDTrialEdition = "FullTrial";

        private const string Enabled = "Enabled";

        private Logger _messageLogger;

        private Logger _errroLogger;

        private string _name;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        private bool IsDisposed { get; set; }

        #endregion

        #region IPipeline Implementation

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name 
        { 
            get
            {
                return string.IsNullOrWhiteSpace(this._name) ? "[Unnamed]" : this._name;
            }

            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// Gets or sets the debug report delegate.
        /// </summary>
        /// <value>
        /// The debug report delegate.
        /// </value>
        public Logger MessageLogger
        {
            get { return this._messageLogger; }
            set
            {
                this._messageLogger = value;
                // Setting this before Provider is assigned throws, since the provider is
                // dereferenced without a null check; Sinks must also be set, as the loop below
                // does not guard against null.
                this.Provider.MessageLogger = value;
                // Every sink gets the same delegate, so loggers assigned here replace any the
                // sinks had before.
                foreach (IPipelineSink s in this.Sinks)
                {
                    s.MessageLogger = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the debug report error delegate.
        /// </summary>
        /// <value>
        /// The debug report error delegate.
        /// </value>
        public Logger ErrorLogger
        {
            get { return this._errroLogger; }
            set
            {
                this._errroLogger = value;
                // Like MessageLogger, this needs Provider and Sinks already set, and it overwrites
                // the loggers of each sink.
                this.Provider.ErrorLogger = value;
                foreach (IPipelineSink s in this.Sinks)
                {
                    s.ErrorLogger = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the data provider for this pipeline.
        /// </summary>
        public IPipelineProvider Provider
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sinks.
        /// </summary>
        /// <value>
        /// The sinks.
        /// </value>
        public IPipelineSink[] Sinks
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the VirtualSiteContextBase.
        /// </summary>
        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }

        /// <summary>
        /// Sets up data flow through the pipeline.
        /// </summary>
        public void SetupDataflow()
        {
            // The provider has to know its pipeline name before any sink is registered, because
            // the removal and shutdown messages in Provider print PipelineName.
            this.Provider.PipelineName = this.Name;

            // MessageLogger is called without a null check, so it must be assigned before
            // SetupDataflow; PipelineManager assigns it first.
            this.MessageLogger("Setting up data flow for pipeline '{0}'.", this.Name);

            int sinkCounter = 0;

            foreach (IPipelineSink s in this.Sinks)
            {
                this.MessageLogger("[Pipeline::{0}] - Connecting Provider '{1}' with Sink '{2}'", this.Name, this.Provider.Name, s.Name);

                // Each sink is registered once per call, so calling SetupDataflow twice registers
                // every sink twice and each payload reaches it twice.
                Provider.RegisterSink(s);
                // sinkCounter is counted but never read.
                sinkCounter++;
            }
        }

        // Publicly implement IDisposable pattern.
        //
        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources
                    IDisposable provider = this.Provider as IDisposable;
                    if (provider != null)
                    {
                        provider.Dispose();
                    }

                    // A null Sinks array throws here, and because IsDisposed is not yet set, a
                    // later Dispose call tries again.
                    foreach (IDisposable sink in this.Sinks.OfType<IDisposable>())
                    {
                        sink.Dispose();
                    }
                }

                this.IsDisposed = true;
            }
        }

        /// <summary>
        /// Starts this instance processing all data and sending to the sinks.
        /// </summary>
        public void StartDataMonitor()
        {
            // A pipeline with no provider is skipped without logging anything.
            if (this.Provider != null)
            {
                this.MessageLogger("Starting data collection on pipeline {0}", this.Name);
                try
                {
                    this.Provider.StartDataMonitor();
                }
                catch (Exception e)
                {
                    // A failure to start is logged and swallowed, so the remaining pipelines in
                    // PipelineManager.Start still start.
                    this.ErrorLogger("############ Error starting data collection on pipeline {0}. Data will not be collected for this pipeline. Error message: {1}", this.Name, e.DetailedMessage());
                }
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void StopDataMonitor()
        {
            if (this.Provider != null)
            {
                this.MessageLogger("Stopping data collection on pipeline {0}", this.Name);

                try
                {
                    this.Provider.StopDataMonitor();
                }
                catch (Exception e)
                {
                    // Stop failures are swallowed for the same reason, so one pipeline cannot
                    // block the others from stopping or being disposed.
                    this.ErrorLogger("############ Error stopping data collection on pipeline {0}. Error message: {1}", this.Name, e.DetailedMessage());
                }
            }
        }

        #endregion
    }
}
