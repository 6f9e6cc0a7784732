/*
 * Builds a logon-complete payload from an event-log record. FromEvent, exposed through
 * VersionInfo, reads only the event time and the session Guid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionLogOnCompletePayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionLogOnComplete", 1, FromEvent);

		public Guid SessionKey { get; set; }

		public static BrokerSessionLogOnCompletePayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// As in the other payloads, the stored EventTime is the position 0 value converted
			// with ToUniversalTime.
			return new BrokerSessionLogOnCompletePayload
			{
				EventTime = ((DateTime) properties[0].Value).ToUniversalTime(),
				SessionKey = (Guid) properties[1].Value,
			};
		}
	}
}
