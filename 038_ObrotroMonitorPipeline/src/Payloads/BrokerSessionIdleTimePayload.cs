namespace Obrotro.Monitor.Pipeline.Payloads
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using Obrotro.Monitor.Pipeline.BaseClasses;
    using Obrotro.Monitor.InterService;

    /// <summary>
    /// Defines an object that is transmitted when a session's idle time changes.
    /// </summary>
    public class BrokerSessionIdleTimePayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionIdleTime", 1, FromEvent);

        /// <summary>
        /// Gets or sets the idle time in json for the session the event came from.
        /// </summary>
        public string IdleTimeInJson { get; set; }

        /// <summary>
        /// Parses the event and returns the corresponding object.
        /// </summary>
        /// <param name="obj">The event obj.</param>
        /// <param name="virtualSiteFeatureCheck">The virtualsite feature check.</param>
        /// <returns>Event payload object</returns>
        public static BrokerSessionIdleTimePayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The layout is fixed by position: a timestamp first and a JSON string second. A
            // mismatch throws and the record is dropped.
            var eventProps = (((EventRecordWrittenEventArgs)obj).EventRecord.Properties);
            return new BrokerSessionIdleTimePayload()
            {
                EventTime = ((DateTime)eventProps[0].Value).ToUniversalTime(),
                IdleTimeInJson = (string)eventProps[1].Value
            };
        }
    }
}
