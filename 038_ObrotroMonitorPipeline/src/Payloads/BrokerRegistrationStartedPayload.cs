/*
 * Builds a registration-started payload from an event-log record. FromEvent, reached through
 * VersionInfo, casts the argument to EventRecordWrittenEventArgs and reads the time at position 0
 * and the machine SID at position 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerRegistrationStartedPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerRegistrationStarted", 1, FromEvent);

		public string MachineSid { get; set; }

		public static BrokerRegistrationStartedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// ToUniversalTime leaves a Utc time as it is and treats any other Kind as local time.
			return new BrokerRegistrationStartedPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				MachineSid = (string)properties[1].Value,
			};
		}
	}
}
