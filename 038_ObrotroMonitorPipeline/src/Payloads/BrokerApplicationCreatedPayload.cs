namespace Obrotro.Monitor.Pipeline.Payloads
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.Pipeline.BaseClasses;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Payload structure that defines an application has been created.
    /// </summary>
    public class BrokerApplicationCreatedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerApplicationCreated", 1, FromEvent);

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
        public static BrokerApplicationCreatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            BrokerApplicationCreatedPayload payload = null;

            var eventProps = (((EventRecordWrittenEventArgs)obj).EventRecord.Properties);

            // Same feature gate as the other application payloads. Null means the record is not
            // queued.
            if(FeatureCheck.CheckCurrentSupport(ApplicationMonitorData, virtualSiteFeatureCheck) || FeatureCheck.CheckCurrentSupport("AppCentricTroubleshooting", virtualSiteFeatureCheck))
            {
                payload = new BrokerApplicationCreatedPayload();
                payload.EventTime = ((DateTime)eventProps[0].Value).ToUniversalTime();
                payload.ApplicationId = (Guid)eventProps[1].Value;
            }
            return payload;
        }
    }
}
