/*
 * Builds a payload for a broker session termination event from an event-log record. It keeps the
 * UTC event time, the session key and the failure code, read by position from properties 0 to 2.
 * VersionInfo pairs "BrokerSessionTerminated" and version 1 with FromEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class BrokerSessionTerminatedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionTerminated", 1, FromEvent);

        public Guid SessionKey { get; set; }
        public SessionFailureCode FailureReason { get; set; }

        /// <summary>
        /// Casting obj throws InvalidCastException if it is not an EventRecordWrittenEventArgs. A
        /// record with fewer than three properties throws on indexing.
        /// </summary>
        public static BrokerSessionTerminatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            IList<EventProperty> properties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            return new BrokerSessionTerminatedPayload
            {
                EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
                SessionKey = (Guid)properties[1].Value,
                FailureReason = (SessionFailureCode)properties[2].Value
            };
        }
    }
}
