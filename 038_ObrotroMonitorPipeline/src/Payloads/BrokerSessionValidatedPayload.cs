/*
 * Builds a payload for a broker session validation event from an event-log record. The UTC event
 * time, session key, machine SID, non-brokered flag and failure code come from properties 0 to 4,
 * in that order. VersionInfo pairs "BrokerSessionValidated" and version 1 with FromEvent as its
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class BrokerSessionValidatedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionValidated", 1, FromEvent);

        public Guid SessionKey { get; set; }
        public string MachineSid { get; set; }
        public bool IsNonBrokered { get; set; }
        public SessionFailureCode FailureReason { get; set; }
        /// <summary>
        /// Casts obj to EventRecordWrittenEventArgs, so any other argument type throws. Index 4 is
        /// unboxed directly to SessionFailureCode and must hold a value of that enum's underlying
        /// type.
        /// </summary>
        public static BrokerSessionValidatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            IList<EventProperty> properties = ((EventRecordWrittenEventArgs) obj).EventRecord.Properties;
            return new BrokerSessionValidatedPayload
            {
                EventTime = ((DateTime) properties[0].Value).ToUniversalTime(),
                SessionKey = (Guid) properties[1].Value,
                MachineSid = (string) properties[2].Value,
                IsNonBrokered = (bool) properties[3].Value,
                FailureReason = (SessionFailureCode) properties[4].Value
            };
        }
    }
}
