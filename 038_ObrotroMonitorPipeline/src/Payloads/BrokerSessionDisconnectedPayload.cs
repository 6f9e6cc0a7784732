/*
 * Builds a session-disconnected payload from an event-log record. FromEvent, exposed through
 * VersionInfo, reads the time, a session Guid and a disconnect code by position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionDisconnectedPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionDisconnected", 1, FromEvent);

		public Guid SessionKey { get; set; }
		public SessionDisconnectCode DisconnectReason { get; set; }

		public static BrokerSessionDisconnectedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// The Guid unboxing throws if position 1 holds anything other than a boxed Guid, such
			// as its string form. The enum cast keeps undefined codes without complaint.
			return new BrokerSessionDisconnectedPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				SessionKey = (Guid)properties[1].Value,
				DisconnectReason = (SessionDisconnectCode)properties[2].Value,
			};
		}
	}
}
