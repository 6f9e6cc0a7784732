/*
 * Builds a session-logon payload from an event-log record. FromEvent, exposed through VersionInfo
 * under BrokerSessionLogOn version 1, casts the argument to EventRecordWrittenEventArgs and copies
 * fifteen positional properties: the time, session Guid, machine SID, client details, protocol,
 * untrusted user identity and a logon-complete flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionLogOnPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionLogOn", 1, FromEvent);

		public Guid SessionKey { get; set; }
		public string MachineSid { get; set; }
		public string ClientIPAddress { get; set; }
		public string ClientName { get; set; }
		public string ClientVersion { get; set; }
		public string ConnectedViaIPAddress { get; set; }
		public bool IsSecureIca { get; set; }
		public string Protocol { get; set; }
		/// <summary>
		/// Positions 9 to 13 fill the five Untrusted fields. BrokerSessionLogOnTrustedUserPayload
		/// has fields of the same shape, with SessionKey at the same position 1.
		/// </summary>
		public string UntrustedUserSid { get; set; }
		public string UntrustedUserName { get; set; }
		public string UntrustedDomainName { get; set; }
		public string UntrustedUpn { get; set; }
		public string UntrustedUserFullName { get; set; }
		public bool IsLogOnComplete { get; set; }

		public static BrokerSessionLogOnPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// String casts pass null through, but positions 7 and 14 are unboxed as bool and throw
			// on null. The index order must match the event's property order.
			return new BrokerSessionLogOnPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				SessionKey = (Guid)properties[1].Value,
				MachineSid = (string)properties[2].Value,
				ClientIPAddress = (string)properties[3].Value,
				ClientName = (string)properties[4].Value,
				ClientVersion = (string)properties[5].Value,
				ConnectedViaIPAddress = (string)properties[6].Value,
				IsSecureIca = (bool)properties[7].Value,
				Protocol = (string)properties[8].Value,
				UntrustedUserSid = (string) properties[9].Value,
				UntrustedUserName = (string) properties[10].Value,
				UntrustedDomainName = (string) properties[11].Value,
				UntrustedUpn = (string) properties[12].Value,
				UntrustedUserFullName = (string) properties[13].Value,
				IsLogOnComplete = (bool) properties[14].Value
			};
		}
	}
}
