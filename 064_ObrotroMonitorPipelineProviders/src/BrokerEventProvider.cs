using System;
using System.Collections.ObjectModel;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Repository;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// ETW event provider for broker events.
    /// </summary>
    public class BrokerEventProvider : ListenerProvider
    {
        /// <summary>
        /// Name of Manifest event provider type
        /// </summary>
        private const string BokerEventProviderName = "BrokerEventProvider";

        /// <summary>
        /// Initializes a new instance of <see cref="BrokerEventProvider"/>.
        /// </summary>
        public BrokerEventProvider()
        {
            // The same constant is used as the provider name in ProcessNewData, so the two must
            // stay the same.
            Name = BokerEventProviderName;
        }

        /// <summary>
        /// New data is available to process.
        /// </summary>
        /// <param name="data">New data to process.</param>
        public override void ProcessNewData(Collection<EventPayload> data)
        {
            // Every batch is wrapped with the pipeline name, provider name and virtual site
            // context, so downstream consumers can tell where it came from. The collection is
            // passed on as is, not copied.
            var wrapper = new BrokerEventData(PipelineName, BokerEventProviderName, VirtualSiteContext) {Payloads = data};
            SendData(wrapper);
        }

        /// <summary>
        /// Starts the provider listening for events.
        /// </summary>
        public override void StartDataMonitor()
        {
            // The listener is built only once. Later starts reuse it, so a stop followed by a
            // start does not build a second one.
            if (EtwListener == null)
            {
                try
                {
                    // The as cast gives null when the context does not implement
                    // IVirtualSiteFeatureCheck; that null is passed to the listener unchanged.
                    var virtualSiteFeatureCheck = VirtualSiteContext as IVirtualSiteFeatureCheck;
                    // EventProvider is set to this provider so the listener can pass its batches
                    // back through ProcessNewData.
                    EtwListener = new BrokerEtwListener(virtualSiteFeatureCheck) { EventProvider = this, MessageLogger = MessageLogger, ErrorLogger = ErrorLogger };
                }
                catch (Exception ex)
                {
                    // A failed construction is only logged, and nothing at all is logged when no
                    // error logger is set. EtwListener then stays null, so the next
                    // StartDataMonitor call tries to build it again.
                    if (ErrorLogger != null)
                        ErrorLogger(@"Error creating new BrokerEtwListener. {0}", new object[] { ex.DetailedMessage() });
                }
            }

            // The check is repeated because construction above may have failed and left
            // EtwListener null.
            if (EtwListener != null)
                EtwListener.StartListener();
        }

        /// <summary>
        /// Stops the provider listening for events.
        /// </summary>
        public override void StopDataMonitor()
        {
            // Stopping before any start, or after a failed construction, does nothing.
            if (EtwListener != null)
                EtwListener.StopListener();
        }

        /// <summary>
        /// Releases unmanaged resource.
        /// Client code should call Dispose(). Dispose() calls this method.
        /// </summary>
        /// <param name="disposing">Indicates if being called from the explicit Dispose method rather than the Finalizer.</param>
        protected override void Dispose(bool disposing)
        {
            // The base is disposed first, then the listener. The listener is disposed on both the
            // Dispose and the finaliser paths, whatever the value of disposing.
            base.Dispose(disposing);

            // The reference is kept after disposal, so a later StartDataMonitor would reuse the
            // disposed listener instead of building a new one.
            if (EtwListener != null)
                EtwListener.Dispose();
        }

        /// <summary>
        /// Holds the EtwListener to be used.
        /// </summary>
        private BrokerEtwListener EtwListener { get; set; }
    }
}
