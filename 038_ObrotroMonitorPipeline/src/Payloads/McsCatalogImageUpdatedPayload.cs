/*
 * Builds a payload from an event-log record about an updated catalog image. The event time comes
 * from property 0 and the provisioning scheme ID from property 1. VersionInfo registers FromEvent
 * under the name "McsCatalogImageUpdatedPayload" with version 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class McsCatalogImageUpdatedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("McsCatalogImageUpdatedPayload", 1, FromEvent);

        public Guid ProvisioningSchemeId { get; set; }

        public static McsCatalogImageUpdatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            McsCatalogImageUpdatedPayload payload = new McsCatalogImageUpdatedPayload();
            IList<EventProperty> properties = ((EventRecordWrittenEventArgs) obj).EventRecord.Properties;
            // EventTime is kept as read, without the ToUniversalTime conversion that the broker
            // payloads apply.
            payload.EventTime = (DateTime) properties[0].Value;
            payload.ProvisioningSchemeId = (Guid) properties[1].Value;
            return payload;
        }     
    }
}
