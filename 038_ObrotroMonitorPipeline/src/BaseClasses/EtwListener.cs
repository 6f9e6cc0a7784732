namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.Eventing.Reader;
    using System.Globalization;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.Diagnostics;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Base class for all ETW listeners that offer info to a given BrokerEventProvider.
    /// </summary>
    public abstract class EtwListener : MultithreadedCollectionQueue<EventPayload>
    {
        /// <summary>
        /// Indexed directly by event record Id, so an Id at or past the array length throws and is
        /// logged by the handler's catch.
        /// </summary>
        private readonly OpEventVersionInfo[] _factoryDictionary;
        private ListenerProvider _eventProvider;
        private EventLogWatcher _watcher;
        private IVirtualSiteFeatureCheck _virtualSiteFeatureCheck;

        /// <summary>
        /// Base class for all ETW listeners that offer info to a given BrokerEventProvider.
        /// </summary>
        /// <param name="functionMap">Index Based API Dispatcher based on Event Id.</param>
        /// <param name="logPath">Path to the event log</param>
        /// <param name="queryString">Query to be matched against when a new record comes in.</param>
        /// <param name="virtualSiteFeatureCheck">The virtualsite feature check.</param>
        protected EtwListener(OpEventVersionInfo[] functionMap, string logPath, string queryString, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Listens to an event log query, turns matching records into payloads through the map,
            // and queues them. The queue flushes batches to EventProvider.
            this._factoryDictionary = functionMap;
            this.EventLogPath = logPath;
            this.QueryString = queryString;
            this._virtualSiteFeatureCheck = virtualSiteFeatureCheck;
        }

        /// <summary>
        /// Gets the query that matches the event we're hooking on to.
        /// </summary>
        private string QueryString { get; set; }

        /// <summary>
        /// Gets the path of the log containing the events.
        /// </summary>
        private string EventLogPath { get; set; }

        /// <summary>
        /// Starts the event monitoring.
        /// </summary>
        public void StartListener()
        {
            // The watcher is created on first start and reused afterwards, so the query and path
            // are fixed after the first StartListener.
            if (this._watcher == null)
            {
                this.RegisterEventWatcher();
            }

            if (this._watcher != null)
            {
                this._watcher.Enabled = true;
            }
        }

        /// <summary>
        /// Stops the listener.
        /// </summary>
        public void StopListener()
        {
            if (this._watcher != null)
            {
                this._watcher.Enabled = false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the watcher is listening.
        /// </summary>
        /// <value>
        ///   <c>true</c> if running; otherwise, <c>false</c>.
        /// </value>
        public bool Running
        {
            // Throws if read before StartListener has ever run, because _watcher is still null.
            get { return this._watcher.Enabled; }
        }

        /// <summary>
        /// Gets or sets the event provider.
        /// </summary>
        /// <value>The event provider.</value>
        public ListenerProvider EventProvider
        {
            get { return this._eventProvider; }
            set
            {
                this._eventProvider = value;

                // We need to sync the provider with the buffering configuration
                if (this._eventProvider.OutQueueTimeout > 0)
                {
                    // OutQueueTimeout is a number of seconds. For example, 30 gives a flush period
                    // of 30 seconds.
                    this.CheckPeriod = new TimeSpan(0, 0, 0, this._eventProvider.OutQueueTimeout);
                }

                if (this._eventProvider.MaxOutCollectionSize > 0)
                {
                    this.MaxQueueItemsBeforeProcessing = this._eventProvider.MaxOutCollectionSize;
                }
            }
        }

        /// <summary>
        /// Implements dispatching the data to the proper sinks.
        /// </summary>
        /// <param name="data">The data.</param>
        protected override void ProcessData(Collection<EventPayload> data)
        {
            if (this.EventProvider != null)
            {
                this.EventProvider.ProcessNewData(data);
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && this._watcher != null)
            {
                this._watcher.Dispose();
            }
        }

        /// <summary>
        /// Determines if the version passed as a parameter can be consumed by this listener.
        /// </summary>
        /// <param name="argOpEventVersion">Version of the event callback.</param>
        /// <param name="version">Version of the object.</param>
        /// <returns>
        ///   <c>true</c> if the version is consumable; otherwise, <c>false</c>.
        /// </returns>
        protected abstract bool IsVersionCompatible(int argOpEventVersion, OpEventVersionInfo version);

        /// <summary>
        /// Etws the event handler.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="arg">The arg.</param>
        private void EtwEventHandler(object obj, EventRecordWrittenEventArgs arg)
        {
            try
            {
                if (arg.EventRecord != null)
                {
                    // Map the event to the payload object through reflection. We're using the EventFactoryDictionary for that.
                    int eventVersion = Convert.ToInt32(arg.EventRecord.Version, CultureInfo.InvariantCulture);
                    // The version check runs before the factory, so records the listener cannot
                    // consume are dropped without being logged.
                    if (this.IsVersionCompatible(eventVersion, this._factoryDictionary[arg.EventRecord.Id]))
                    {
                        EventPayload payload = this._factoryDictionary[arg.EventRecord.Id].OpEvent(arg, this._virtualSiteFeatureCheck);
                        // A factory returns null when a feature check fails, and the record is
                        // skipped.
                        if (payload != null)
                        {
                            this.AddToQueue(payload);
                        }
                    }
                }
                else
                {
                    this.ErrorLogger("ETW Event Handler received a null event record.");
                }
            }
            catch (Exception e)
            {
                // Exceptions are caught here so that one bad record never leaves the watcher's
                // callback.
                var errorMessage = string.Format(CultureInfo.InvariantCulture, "Error resolving Etw event. Error: {0} .", e.Message);
                if (e.InnerException != null)
                {
                    errorMessage += string.Format(CultureInfo.InvariantCulture, " Internal Exception: {0}", e.GetBaseException().Message);
                }

                this.ErrorLogger("{0}", errorMessage);
                return;
            }
        }

        /// <summary>
        /// Registers the event watcher.
        /// </summary>
        private void RegisterEventWatcher()
        {
            // Create a query string from the event name
            EventLogQuery query = new EventLogQuery(this.EventLogPath, PathType.LogName, this.QueryString);

            this._watcher = new EventLogWatcher(query);

            this._watcher.EventRecordWritten +=
                new EventHandler<EventRecordWrittenEventArgs>(this.EtwEventHandler);
        }
    }
}
