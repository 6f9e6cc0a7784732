/*
 * Hosts an McsEtwListener inside the pipeline. StartDataMonitor creates the listener once, wires
 * this provider and its loggers into it, and then starts it; StopDataMonitor stops it, and Dispose
 * releases it. Payload collections handed to ProcessNewData are wrapped in a BrokerEventData
 * tagged with the pipeline name, this provider's name and the site context, then forwarded with
 * SendData.
 */
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Repository;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.Pipeline.Providers
{
    public class McsEventProvider : ListenerProvider
    {
        private const string McsEventProviderName = "McsEventProvider";

        public McsEventProvider()
        {
            Name = McsEventProviderName;
        }

        public override void ProcessNewData(Collection<EventPayload> data)
        {
            BrokerEventData eventData = new BrokerEventData(PipelineName, McsEventProviderName, VirtualSiteContext)
            {
                Payloads = data
            };
            SendData(eventData);
        }

        public override void StartDataMonitor()
        {
            if (EtwListener == null)
            {
                try
                {
                    // If VirtualSiteContext does not implement IVirtualSiteFeatureCheck, the
                    // as-cast yields null, and the listener receives that null.
                    EtwListener = new McsEtwListener(VirtualSiteContext as IVirtualSiteFeatureCheck)
                    {
                        EventProvider = this,
                        MessageLogger = MessageLogger,
                        ErrorLogger = ErrorLogger
                    };
                }
                catch(System.Exception ex)
                {
                    // A construction failure is only logged, never rethrown. EtwListener stays
                    // null, so the start below is skipped and the next StartDataMonitor call tries
                    // to build the listener again.
                    if (ErrorLogger != null)
                    {
                        string message = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Error initializing Broker Event Provider: {0}.",
                            ex.Message);
                        if (ex.InnerException != null)
                        {
                            // GetBaseException walks to the innermost exception. For a chain
                            // A→B→C, the message names A and C but not B.
                            message += string.Format(System.Globalization.CultureInfo.InvariantCulture, " Inner Error: {0}",
                                ex.GetBaseException().Message);
                        }

                        ErrorLogger("{0}", message);
                    }
                }
            }

            // Reached both after a fresh creation and on a restart, so a stopped listener is
            // started again without being rebuilt.
            if (EtwListener != null)
            {
                EtwListener.StartListener();
            }
        }

        public override void StopDataMonitor()
        {
            if (EtwListener != null)
            {
                EtwListener.StopListener();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (EtwListener != null)
            {
                EtwListener.Dispose();
            }
        }

        /// <summary>
        /// Null until the first successful StartDataMonitor. It is kept across stop and start, and
        /// it is not cleared by Dispose.
        /// </summary>
        private McsEtwListener EtwListener { get; set; }
    }
}
