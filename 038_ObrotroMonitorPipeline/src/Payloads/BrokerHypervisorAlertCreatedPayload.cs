namespace Obrotro.Monitor.Pipeline.Payloads
{
    using System.Diagnostics.Eventing.Reader;
    using Obrotro.Monitor.Pipeline.BaseClasses;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Stores the hypervisor alert created payload.
    /// </summary>
    public class BrokerHypervisorAlertCreatedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerHypervisorAlertCreated", 1, FromEvent);

        /// <summary>
        /// Gets or sets the Hypervisor Alert JSON string of the entity as a whole.
        /// </summary>
        public string HypervisorAlertsInJson { get; set; }

        /// <summary>
        /// Parses the event and returns the corresponding object.
        /// </summary>
        /// <param name="obj">The event obj.</param>
        /// <param name="virtualSiteFeatureCheck">The virtualsite feature check.</param>
        /// <returns>Event payload object</returns>
        public static BrokerHypervisorAlertCreatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Property 0 must be a DateTime and property 1 a string. Any other shape throws, and
            // EtwListener catches it.
            var eventProps = (((EventRecordWrittenEventArgs)obj).EventRecord.Properties);

            return new BrokerHypervisorAlertCreatedPayload()
            {
                EventTime = ((System.DateTime)eventProps[0].Value).ToUniversalTime(),
                HypervisorAlertsInJson = (string)eventProps[1].Value
            };
        }
    }
}
