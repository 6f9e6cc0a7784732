/*
 * Builds a payload from an event-log record about an updated machine image. The event time comes
 * from property 0 and the machine SID from property 1. VersionInfo registers FromEvent under the
 * name "McsMachineImageUpdatedPayload" with version 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class McsMachineImageUpdatedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("McsMachineImageUpdatedPayload", 1, FromEvent);

        public string MachineSid { get; set; }

        public static McsMachineImageUpdatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            McsMachineImageUpdatedPayload payload = new McsMachineImageUpdatedPayload();
            IList<EventProperty> properties = ((EventRecordWrittenEventArgs) obj).EventRecord.Properties;
            // EventTime is stored as read, not converted with ToUniversalTime as the broker
            // payloads do.
            payload.EventTime = (DateTime) properties[0].Value;
            payload.MachineSid = (string) properties[1].Value;
            return payload;
        }     
    }
}
