/*
 * Builds a trusted-user logon payload from an event-log record. FromEvent, exposed through
 * VersionInfo, reads the time, a session Guid and five identity strings by position. SessionKey
 * sits at position 1, as it does in BrokerSessionLogOnPayload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionLogOnTrustedUserPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionLogOnTrustedUser", 1, FromEvent);

		public Guid SessionKey { get; set; }
		public string TrustedUserSid { get; set; }
		public string TrustedUserName { get; set; }
		public string TrustedDomainName { get; set; }
		public string TrustedUpn { get; set; }
		public string TrustedUserFullName { get; set; }

		public static BrokerSessionLogOnTrustedUserPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// Positions 2 to 6 use string casts, so a null value is stored as null rather than
			// throwing, while a non-string value at any of them throws.
			return new BrokerSessionLogOnTrustedUserPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				SessionKey = (Guid)properties[1].Value,
				TrustedUserSid = (string)properties[2].Value,
				TrustedUserName = (string)properties[3].Value,
				TrustedDomainName = (string)properties[4].Value,
				TrustedUpn = (string)properties[5].Value,
				TrustedUserFullName = (string)properties[6].Value,
			};
		}
	}
}
