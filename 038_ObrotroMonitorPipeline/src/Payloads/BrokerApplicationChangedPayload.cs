namespace Obrotro.Monitor.Pipeline.Payloads
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.Pipeline.BaseClasses;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Payload structure that defines an application has been changed.
    /// </summary>
    public class BrokerApplicationChangedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerApplicationChanged", 1, FromEvent);

        /// <summary>
        /// Gets or sets the application identifier.
        /// </summary>
        /// <value>The application identifier.</value>
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// Parses the event and returns the corresponding object.
        /// </summary>
        /// <param name="obj">The event obj.</param>
        /// <param name="virtualSiteFeatureCheck">The virtualsite feature check.</param>
        /// <returns>Event payload object</returns>
        public static BrokerApplicationChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            BrokerApplicationChangedPayload payload = null;

            var eventProps = (((EventRecordWrittenEventArgs)obj).EventRecord.Properties);

            // Returns null when neither feature is supported, so EtwListener skips the record.
            if(FeatureCheck.CheckCurrentSupport(ApplicationMonitorData, virtualSiteFeatureCheck) || FeatureCheck.CheckCurrentSupport("AppCentricTroubleshooting", virtualSiteFeatureCheck))
            { 
                payload = new BrokerApplicationChangedPayload();
                payload.EventTime = ((DateTime)eventProps[0].Value).ToUniversalTime();
                payload.ApplicationId = (Guid)eventProps[1].Value;
            }
            return payload;
        }
    }
}
