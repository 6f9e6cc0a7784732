/*
 * Builds a reboot-request payload from a raw event-log record. The static VersionInfo carries
 * FromEvent, which reads the record's properties by position and copies them into a new object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerRebootRequestPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerRebootRequest", 1, FromEvent);

		public string MachineSid { get; set; }
		public PowerActionReasonCode RebootReason { get; set; }

		public static BrokerRebootRequestPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// Indices 0 to 2 are fixed positions. A missing property, or one of a different type,
			// makes the unboxing casts throw.
			return new BrokerRebootRequestPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				MachineSid = (string)properties[1].Value,
				RebootReason = (PowerActionReasonCode)properties[2].Value,
			};
		}
	}
}
