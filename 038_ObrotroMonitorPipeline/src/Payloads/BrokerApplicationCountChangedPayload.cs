namespace Obrotro.Monitor.Pipeline.Payloads
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.Pipeline.BaseClasses;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Payload structure that defines the instance count of an application in a session has changed.
    /// </summary>
    public class BrokerApplicationCountChangedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerApplicationCountChanged", 1, FromEvent);

        /// <summary>
        /// Gets or sets the session key.
        /// </summary>
        /// <value>The session key.</value>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Gets or sets the application identifier.
        /// </summary>
        /// <value>The application identifier.</value>
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the instance count attribute.
        /// </summary>
        /// <value>The instance count attribute.</value>
        public int InstanceCount { get; set; }

        /// <summary>
        /// Parses the event and returns the corresponding object.
        /// </summary>
        /// <param name="obj">The event obj.</param>
        /// <param name="virtualSiteFeatureCheck">The virtualsite feature check.</param>
        /// <returns>Event payload object</returns>
        public static BrokerApplicationCountChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            BrokerApplicationCountChangedPayload payload = null;

            var eventProps = (((EventRecordWrittenEventArgs)obj).EventRecord.Properties);

            // Properties are read by position as a time, a session key, an application Id and an
            // instance count. Null is returned when the features are off.
            if(FeatureCheck.CheckCurrentSupport(ApplicationMonitorData, virtualSiteFeatureCheck) || FeatureCheck.CheckCurrentSupport("AppCentricTroubleshooting", virtualSiteFeatureCheck))
            {
                payload = new BrokerApplicationCountChangedPayload();
                payload.EventTime = ((DateTime)eventProps[0].Value).ToUniversalTime();
                payload.SessionKey = (Guid)eventProps[1].Value;
                payload.ApplicationId = (Guid)eventProps[2].Value;
                payload.InstanceCount = (int)eventProps[3].Value;
            }
            return payload;
        }
    }
}
