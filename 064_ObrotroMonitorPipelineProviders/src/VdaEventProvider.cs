/*
 * Wraps a VDA event listener as a pipeline provider. Starting creates the listener only if none is
 * set, logs construction failures instead of throwing, and then starts it. Each batch the listener
 * reports through ProcessNewData is wrapped with the pipeline name, provider name and site
 * context, then passed to SendData.
 */
using System;
using System.Collections.ObjectModel;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Repository;
using System.Globalization;

namespace Obrotro.Monitor.Pipeline.Providers
{
    public class VdaEventProvider : ListenerProvider
    {
        private const string VdaEventProviderName = "VdaEventProvider";

        public VdaEventListener VdaListener { get; set; }

        public VdaEventProvider()
        {
            Name = VdaEventProviderName;
        }

        /// <summary>
        /// Event handler that is called when the underlying listener gets new data available
        /// </summary>
        /// <param name="data">Data to be processed for the event indicated</param>
        public override void ProcessNewData(Collection<EventPayload> data)
        {
            var container = new VdaEventData(PipelineName, VdaEventProviderName, VirtualSiteContext)
            {
                Payloads = data
            };
            SendData(container);
        }

        /// <summary>
        /// Method to start listening for new data.
        /// </summary>
        public override void StartDataMonitor()
        {
            // A listener assigned through the property is reused, so repeated starts never build a
            // second one.
            if (VdaListener == null)
            {
                try
                {
                    VdaListener = new VdaEventListener(this, MessageLogger, ErrorLogger);
                }
                catch (Exception ex)
                {
                    // Failures are swallowed; with no error logger they vanish and the listener
                    // stays null.
                    if (ErrorLogger != null)
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, "Error initializing Vda Event Provider: {0}.", ex.Message);
                        if (ex.InnerException != null)
                        {
                            // Adds the innermost cause when the exception is wrapped.
                            msg += string.Format(CultureInfo.InvariantCulture, " Inner Error: {0}", ex.GetBaseException().Message);
                        }

                        // Passing the text as an argument keeps braces in exception messages from
                        // being read as format items.
                        ErrorLogger("{0}", msg);
                    }
                }
            }

            // Checked again because construction above may have failed.
            if (VdaListener != null)
            {
                VdaListener.StartListener();
            }
        }

        /// <summary>
        /// Method to stop listening.
        /// </summary>
        public override void StopDataMonitor()
        {
           if (VdaListener != null)
           {
               VdaListener.StopListener();
           }
        }

        /// <summary>
        /// Dispose of objects
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Disposal of the listener does not depend on the disposing flag.
            if (VdaListener != null)
            {
                VdaListener.Dispose();
            }
        }
    }
}
