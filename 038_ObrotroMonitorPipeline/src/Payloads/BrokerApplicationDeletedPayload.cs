/*
 * Turns a raw event-log record about a deleted application into a payload with its UTC time and
 * application id, or returns null when neither feature check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.InterService;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerApplicationDeletedPayload defines the BrokerApplicationDeleted payload
    /// </summary>
    public class BrokerApplicationDeletedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value shared by all
        /// instances.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerApplicationDeleted", 1, FromEvent);

        /// <summary>
        /// Id of the application
        /// </summary>       
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// Create a BrokerApplicationDeletedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerApplicationDeletedPayload</returns>
        public static BrokerApplicationDeletedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Left null unless a check below passes, so callers must expect a null result.
            BrokerApplicationDeletedPayload payload = null;
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // The || short-circuits, so the string-named check runs only when the first check is
            // false.
            if(FeatureCheck.CheckCurrentSupport(ApplicationMonitorData, virtualSiteFeatureCheck)
                || FeatureCheck.CheckCurrentSupport("AppCentricTroubleshooting", virtualSiteFeatureCheck))
            {
                // Properties are read by position: index 0 must unbox to DateTime and index 1 to
                // Guid, or the cast throws InvalidCastException.
                payload = new BrokerApplicationDeletedPayload
                {
                  EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                  ApplicationId = (Guid)eventProperties[1].Value
                };
            }
            return payload;
        }
    }
}
