/*
 * Builds a session-audit payload from an event-log record. FromEvent, exposed through VersionInfo,
 * reads the time, the machine SID and a flag by position and returns them as a new object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionAuditPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionAudit", 1, FromEvent);

		public string MachineSid { get; set; }
		public bool NoSessionsPresent { get; set; }

		public static BrokerSessionAuditPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// Position 2 is unboxed as bool, so a null or non-bool value there throws.
			return new BrokerSessionAuditPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				MachineSid = (string)properties[1].Value,
				NoSessionsPresent = (bool)properties[2].Value,
			};
		}
	}
}
