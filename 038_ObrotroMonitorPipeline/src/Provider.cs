namespace Obrotro.Monitor.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.Logic;
    using Common.Extensions;

    /// <summary>
    /// Base provider for data sources. This base class takes care of a lot of plumbing code so that deriving classes
    /// are easier to write.
    /// </summary>
    public abstract class Provider : IPipelineProvider
    {
        #region Internal code
        /// <summary>
        /// Base provider that fans each payload out asynchronously to its registered sinks and
        /// drops a sink once its errors pass a threshold inside a time window.
        /// </summary>
        protected Provider()
        {
            this.VirtualSiteContext = null;
        }

        /// <summary>
        /// Event handlers of the registered sinks.
        /// </summary>
        private ProviderHandler sinkDelegates;

        /// <summary>
        /// Sinks that will serve as different destinations for sampling data.
        /// </summary>
        private List<SinkManager> sinks = new List<SinkManager>();
        #endregion

        #region IDataProvider implementation
        /// <summary>
        /// Gets or sets the virtualsite context.
        /// </summary>
        /// <value>
        /// The virtualsite context.
        /// </value>
        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }

        /// <summary>
        /// Gets the provider's name.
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

        private string _name;

        /// <summary>
        /// Gets or sets the report debug message handler.
        /// </summary>
        /// <value>
        /// The report debug message handler.
        /// </value>
        public Logger MessageLogger { get; set; }

        /// <summary>
        /// Gets or sets the report debug error handler.
        /// </summary>
        /// <value>
        /// The report debug error handler.
        /// </value>
        public Logger ErrorLogger { get; set; }

        /// <summary>
        /// Gets or sets the Pipeline name that holds this provider.
        /// </summary>
        /// <value>
        /// The name of the pipeline.
        /// </value>
        public string PipelineName { get; set; }

        /// <summary>
        /// Registers a data sink with this provider.
        /// </summary>
        /// <param name="sink">The sink.</param>
        public void RegisterSink(IPipelineSink sink)
        {
            // When virtual sites are initialized, the error threshold is read from the site's
            // configuration instead of the global one.
            if(VirtualSiteManager.Initialized)
            {
                sinks.Add(new SinkManager(sink, this.VirtualSiteContext));
            }
            else
            {
                sinks.Add(new SinkManager(sink));
            }
            
            // The delegate list and the sinks list grow together, and a failing sink is later
            // looked up by matching its EventHandler against the delegate that failed.
            this.sinkDelegates += sink.EventHandler;
        }

        /// <summary>
        /// Tell deriving classes to start monitoring.
        /// </summary>
        public abstract void StartDataMonitor();

        /// <summary>
        /// Tell derivind classes to stop monitoring.
        /// </summary>
        public abstract void StopDataMonitor();

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Released all transient resources stored by this object.
        /// </summary>
        /// <param name="disposing">Indicates whether classes should dispose <b>transient</b> resources (does not dispose persistable resources).</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Disposing stops monitoring through the abstract StopDataMonitor, so a
                    // derived class must be able to stop before it has started.
                    this.StopDataMonitor();
                }

                this._disposed = true;
            }
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        #endregion

        /// <summary>
        /// Sends the data to all subscribed sinks on the pipeline.
        /// </summary>
        /// <param name="payload">The payload.</param>
        protected void SendData(IDataContainer payload)
        {
            ProviderHandler handlers = this.sinkDelegates;
            if (handlers == null)
            {
                return;
            }

            // Let every single one of the sinks known about it.
            foreach (Delegate subscriber in handlers.GetInvocationList())
            {
                ProviderHandler sink = (ProviderHandler)subscriber;
                // Each sink runs on its own thread-pool call, so one slow sink does not hold up
                // the others and the order in which sinks finish is not fixed. The sink delegate
                // is passed as the async state so the callback can remove it.
                sink.BeginInvoke(this, payload, (r) =>
                {
                    // Make sure the sink consumed the data correctly, therefore we need to do an EndInvoke call to check for exceptions.
                    try
                    {
                        // EndInvoke rethrows whatever the sink threw, and the catch below is the
                        // only place sink failures are seen.
                        sink.EndInvoke(r);
                    }
                    catch (Exception e)
                    {
                        // Two delegates over the same instance method compare equal, so this finds
                        // the SinkManager that wraps the sink which failed.
                        SinkManager sinkManager = this.sinks.FirstOrDefault(s => s.Sink.EventHandler == sink);

                        // The name stays "[Unnamed]" when no SinkManager matches the failing
                        // delegate.
                        string name = "[Unnamed]";

                        if (this.ErrorLogger != null)
                        {
                            if (sinkManager != null)
                            {
                                name = sinkManager.Sink.Name;
                            }

                            this.ErrorLogger("Error sinking data into sink '{0}' in provider '{1}': {2}", name, this.Name, e.DetailedMessage());
                        }

                        if (sinkManager != null)
                        {
                            // The sink is removed once CheckErrors reports too many errors within
                            // the window. With a threshold of 5, the fifth error inside 5 minutes
                            // removes it.
                            if (!sinkManager.CheckErrors())
                            {
                                if (this.ErrorLogger != null)
                                {
                                    this.ErrorLogger("[Pipeline {0}] Too many erros detected on sink '{1}'. Removing sink from pipeline", this.PipelineName, name);
                                }

                                ProviderHandler currentSink = (ProviderHandler)r.AsyncState;
                                // Removing a delegate from a multicast delegate yields null once
                                // the last one is gone, which the check below treats as having no
                                // sinks left.
                                this.sinkDelegates -= currentSink;

                                if (this.sinkDelegates == null || this.sinkDelegates.GetInvocationList().Length == 0)
                                {
                                    if (this.ErrorLogger != null)
                                    {
                                        this.ErrorLogger("Pipeline {0} holds no more sinks. Shutting it down.", this.PipelineName);
                                    }

                                    // With no sinks left, collection stops. This runs on a
                                    // thread-pool callback, not on the thread that called
                                    // SendData.
                                    this.StopDataMonitor();
                                }
                            }
                            else
                            {
                                if (this.ErrorLogger != null)
                                {
                                    this.ErrorLogger("Error sinking data into sink '{0}' in provider '{1}': {2}. The error will be ignored.", name, this.Name, e.DetailedMessage());
                                }
                            }
                        }
                    }
                }
                            , sink);
            }
        }
    }

    /// <summary>
    /// Keps track of internal sinks and approx. number of errors on each of them in a give time frame.
    /// </summary>
    internal class SinkManager
    {
        /// <summary>
        /// These limits are static, so every sink shares them and the last SinkManager constructed,
        /// or the last configuration change, sets them for all.
        /// </summary>
        private static int _maxNumErrors = 5;
        /// <summary>
        /// The error window is 5 minutes.
        /// </summary>
        private static TimeSpan _checkTimeSpan = new TimeSpan(0, 0, 5, 0);
        private IPipelineSink _sink;

        /// <summary>
        /// Initializes a new instance of the <see cref="SinkManager" /> class.
        /// </summary>
        /// <param name="sink">The sink.</param>
        public SinkManager(IPipelineSink sink)
        {
            this._sink = sink;
            this._checkTime = DateTime.UtcNow;
            // Starts at the configured value and updates whenever the configuration changes. A
            // listener is added each time a SinkManager is built.
            _maxNumErrors = MonitorSystemConfiguration.GetInstance().RegisterListener(configuration =>
            {
                _maxNumErrors = configuration.SinkErrorsBeforeFail;
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Max Sink Errors for sink {0} set to {1}", sink.Name, _maxNumErrors);
            }).SinkErrorsBeforeFail;
        }

        public SinkManager(IPipelineSink sink, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            this._sink = sink;
            this._checkTime = DateTime.UtcNow;
            // virtualSiteContext must not be null here, because the provider passes its
            // VirtualSiteContext as it stands.
            _maxNumErrors = virtualSiteContext.MonitorSystemConfiguration.RegisterListener(configuration =>
            {
                _maxNumErrors = configuration.SinkErrorsBeforeFail;
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Max Sink Errors for sink {0} set to {1}", sink.Name, _maxNumErrors);
            }).SinkErrorsBeforeFail;
        }

        /// <summary>
        /// Gets the sink.
        /// </summary>
        public IPipelineSink Sink
        {
            get { return this._sink; }
        }

        /// <summary>
        /// Checks a new error on the sink, and figures out if the errors are excessive.
        /// </summary>
        /// <returns>TRUE if the sink continues to be alive. FALSE if there are too many errors on this sink.</returns>
        public bool CheckErrors()
        {
            // Internally manage the errors so that temporary errors don't make us lose the sink
            bool result = true;
            // This counter is not synchronized, but sink callbacks can fail on parallel threads,
            // so concurrent errors may be undercounted.
            this._numErrors++;

            // The window is fixed, not sliding. The first error after 5 minutes resets the count
            // to 1 and never removes the sink. A threshold of 1 or less removes the sink on its
            // first error within a window.
            if (DateTime.UtcNow - this._checkTime > _checkTimeSpan)
            {
                // Reset error count!.
                this._numErrors = 1;
                this._checkTime = DateTime.UtcNow;
            }
            else
            {
                if (this._numErrors >= _maxNumErrors)
                {
                    result = false;
                }
            }

            return result;
        }

        private int _numErrors;

        private DateTime _checkTime;
    }
}
