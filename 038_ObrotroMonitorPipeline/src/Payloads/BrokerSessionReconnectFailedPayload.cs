/*
 * Builds a payload for a failed session reconnect from an event-log record and can report the
 * earliest launch-stage time it holds. FromEvent, exposed through VersionInfo as version 2, reads
 * seventeen positional properties. Positions 9 to 16 are stage timestamps, which are converted to
 * UTC and set to null when they equal the NullDate sentinel. GetMinStartTime then takes the
 * earliest stage time that remains and falls back to EventTime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionReconnectFailedPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionReconnectFailed", 2, FromEvent);

		public Guid SessionKey { get; set; }
		public string ClientIPAddress { get; set; }
		public string ClientName { get; set; }
		public string LaunchedViaIPAddress { get; set; }
		public bool IsNonBrokered { get; set; }
		public bool IsSecureIca { get; set; }
		public string Protocol { get; set; }
		public SessionFailureCode FailureReason { get; set; }
		/// <summary>
		/// Each stage time is null when the record held the NullDate sentinel for that stage.
		/// </summary>
		public DateTime? LaunchRequestTime { get; set; }
		public DateTime? VdaSelectedTime { get; set; }
		public DateTime? VdaPowerOnTime { get; set; }
		public DateTime? VdaPoweredOnTime { get; set; }
		public DateTime? VdaRegisteredTime { get; set; }
		public DateTime? VdaPrepareRequestTime { get; set; }
		public DateTime? VdaReturnedTime { get; set; }
		public DateTime? ValidateSessionTime { get; set; }

		/// <summary>
		/// Enumerable.Min over nullable DateTime skips nulls and returns null only when every entry
		/// is null. Example: LaunchRequestTime 10:00:05 and VdaSelectedTime 10:00:02, with the rest
		/// null, give 10:00:02. If all eight are null, the method returns EventTime.
		/// </summary>
		public DateTime GetMinStartTime()
		{
			var minTime = (new List<DateTime?>
			{
				LaunchRequestTime,
				VdaSelectedTime,
				VdaPowerOnTime,
				VdaPoweredOnTime,
				VdaRegisteredTime,
				VdaPrepareRequestTime,
				VdaReturnedTime,
				ValidateSessionTime
			}).Min();

			return minTime == null ? EventTime : minTime.GetValueOrDefault();
		}

		public static BrokerSessionReconnectFailedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			BrokerSessionReconnectFailedPayload payload = null;
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// Unboxing at positions 9 to 16 needs a real DateTime, so a missing stage must be
			// marked by the sentinel, not by null.
			payload = new BrokerSessionReconnectFailedPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				SessionKey = (Guid)properties[1].Value,
				ClientIPAddress = (string)properties[2].Value,
				ClientName = (string)properties[3].Value,
				LaunchedViaIPAddress = (string)properties[4].Value,
				IsNonBrokered = (bool)properties[5].Value,
				IsSecureIca = (bool)properties[6].Value,
				Protocol = (string)properties[7].Value,
				FailureReason = (SessionFailureCode)properties[8].Value,
				LaunchRequestTime = ((DateTime)properties[9].Value).ToUniversalTime()
			};

			// The comparison runs after UTC conversion, so it matches only when the converted
			// value has the same ticks as NullDate. DateTime equality ignores Kind.
			if (payload.LaunchRequestTime == NullDate)
				payload.LaunchRequestTime = null;

			payload.VdaSelectedTime = ((DateTime) properties[10].Value).ToUniversalTime();

			if (payload.VdaSelectedTime == NullDate)
				payload.VdaSelectedTime = null;

			payload.VdaPowerOnTime = ((DateTime)properties[11].Value).ToUniversalTime();

			if (payload.VdaPowerOnTime == NullDate)
				payload.VdaPowerOnTime = null;

			payload.VdaPoweredOnTime = ((DateTime)properties[12].Value).ToUniversalTime();

			if (payload.VdaPoweredOnTime == NullDate)
				payload.VdaPoweredOnTime = null;

			payload.VdaRegisteredTime = ((DateTime)properties[13].Value).ToUniversalTime();

			if (payload.VdaRegisteredTime == NullDate)
				payload.VdaRegisteredTime = null;

			payload.VdaPrepareRequestTime = ((DateTime)properties[14].Value).ToUniversalTime();

			if (payload.VdaPrepareRequestTime == NullDate)
				payload.VdaPrepareRequestTime = null;

			payload.VdaReturnedTime = ((DateTime)properties[15].Value).ToUniversalTime();

			if (payload.VdaReturnedTime == NullDate)
				payload.VdaReturnedTime = null;

			payload.ValidateSessionTime = ((DateTime)properties[16].Value).ToUniversalTime();

			if (payload.ValidateSessionTime == NullDate)
				payload.ValidateSessionTime = null;

			return payload;
		}
	}
}
