/*
 * Builds a payload for a session reconnect from an event-log record and can report the earliest
 * launch-stage time it holds. FromEvent, exposed through VersionInfo as version 2, reads nineteen
 * positional properties: client and connection details at positions 1 to 10, then eight stage
 * timestamps at positions 11 to 18. Each timestamp is converted to UTC and set to null if it
 * equals NullDate. GetMinStartTime picks the earliest non-null timestamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerSessionReconnectPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionReconnect", 2, FromEvent);

		public Guid SessionKey { get; set; }
		public string ClientIPAddress { get; set; }
		public string ClientName { get; set; }
		public string ClientVersion { get; set; }
		public string ClientPlatform { get; set; }
		public string LaunchedViaIPAddress { get; set; }
		public bool IsNonBrokered { get; set; }
		public string ConnectedViaIPAddress { get; set; }
		public bool IsSecureIca { get; set; }
		public string Protocol { get; set; }
		/// <summary>
		/// These eight fields mirror BrokerSessionReconnectFailedPayload but start two positions
		/// later in the record, at 11 rather than 9.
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
		/// Min ignores null entries, so a stage the record marked as absent never wins. If only
		/// VdaRegisteredTime 09:30:00 and ValidateSessionTime 09:30:04 are set, the result is
		/// 09:30:00. If all eight are null, the method returns EventTime, which is not itself in
		/// the list.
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

		public static BrokerSessionReconnectPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			BrokerSessionReconnectPayload payload = null;
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// Positions 1 to 10 must keep this order. A null value at position 7 or 9 makes the
			// bool unboxing throw.
			payload = new BrokerSessionReconnectPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				SessionKey = (Guid)properties[1].Value,
				ClientIPAddress = (string)properties[2].Value,
				ClientName = (string)properties[3].Value,
				ClientVersion = (string)properties[4].Value,
				ClientPlatform = (string)properties[5].Value,
				LaunchedViaIPAddress = (string)properties[6].Value,
				IsNonBrokered = (bool)properties[7].Value,
				ConnectedViaIPAddress = (string)properties[8].Value,
				IsSecureIca = (bool)properties[9].Value,
				Protocol = (string)properties[10].Value,
				LaunchRequestTime = ((DateTime)properties[11].Value).ToUniversalTime()
			};

			// A stage equal to NullDate after UTC conversion becomes null, so GetMinStartTime
			// skips it instead of returning the sentinel.
			if (payload.LaunchRequestTime == NullDate)
				payload.LaunchRequestTime = null;

			payload.VdaSelectedTime = ((DateTime)properties[12].Value).ToUniversalTime();

			if (payload.VdaSelectedTime == NullDate)
				payload.VdaSelectedTime = null;

			payload.VdaPowerOnTime = ((DateTime)properties[13].Value).ToUniversalTime();

			if (payload.VdaPowerOnTime == NullDate)
				payload.VdaPowerOnTime = null;

			payload.VdaPoweredOnTime = ((DateTime)properties[14].Value).ToUniversalTime();

			if (payload.VdaPoweredOnTime == NullDate)
				payload.VdaPoweredOnTime = null;

			payload.VdaRegisteredTime = ((DateTime)properties[15].Value).ToUniversalTime();

			if (payload.VdaRegisteredTime == NullDate)
				payload.VdaRegisteredTime = null;

			payload.VdaPrepareRequestTime = ((DateTime)properties[16].Value).ToUniversalTime();

			if (payload.VdaPrepareRequestTime == NullDate)
				payload.VdaPrepareRequestTime = null;

			payload.VdaReturnedTime = ((DateTime)properties[17].Value).ToUniversalTime();

			if (payload.VdaReturnedTime == NullDate)
				payload.VdaReturnedTime = null;

			payload.ValidateSessionTime = ((DateTime)properties[18].Value).ToUniversalTime();

			if (payload.ValidateSessionTime == NullDate)
				payload.ValidateSessionTime = null;

			return payload;
		}
	}
}
