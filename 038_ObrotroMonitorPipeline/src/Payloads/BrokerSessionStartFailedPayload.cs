/*
 * Turns a written event-log record about a failed broker session start into a payload and exposes
 * the earliest known launch-stage time. FromEvent reads the record's properties by fixed position
 * and converts every time to UTC. It then replaces each stage time equal to the inherited NullDate
 * sentinel with null. GetMinStartTime depends on that clearing: only real stage times take part in
 * its minimum, and EventTime is the fallback. VersionInfo pairs the event name
 * "BrokerSessionStartFailed" and version 1 with FromEvent.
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
    public class BrokerSessionStartFailedPayload : EventPayload
    {
        /// <summary>
        /// Static registration entry that hands FromEvent to OpEventVersionInfo as the factory for
        /// this event name and version.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionStartFailed", 1, FromEvent);

        public Guid SessionKey { get; set; }
        public string MachineSid { get; set; }
        public string ClientIPAddress { get; set; }
        public string LaunchedViaIPAddress { get; set; }
        public string BrokeringUserSid { get; set; }
        public string BrokeringUserName { get; set; }
        public string BrokeringUpn { get; set; }
        public string BrokeringUserFullName { get; set; }
        public bool IsApp { get; set; }
        public bool IsNonBrokered { get; set; }
        public string ClientName { get; set; }
        public string ConnectedViaIPAddress { get; set; }
        public bool IsSecureIca { get; set; }
        public string Protocol { get; set; }
        public bool IsAnonymous { get; set; }
        public Guid DesktopGroupId { get; set; }
        public SessionFailureCode FailureReason { get; set; }
        public DateTime? LaunchRequestTime { get; set; }
        public DateTime? VdaSelectedTime { get; set; }
        public DateTime? VdaPowerOnTime { get; set; }
        public DateTime? VdaPoweredOnTime { get; set; }
        public DateTime? VdaRegisteredTime { get; set; }
        public DateTime? VdaPrepareRequestTime { get; set; }
        public DateTime? VdaReturnedTime { get; set; }
        public DateTime? ValidateSessionTime { get; set; }
        /// <summary>
        /// Returns the earliest of the eight stage times. LINQ Min over nullable DateTime skips
        /// nulls and yields null only when every entry is null. Example: LaunchRequestTime
        /// 10:00:05, VdaSelectedTime 10:00:02 and the rest null gives 10:00:02.
        /// </summary>
        public DateTime GetMinStartTime()
        {
            var startTime = new[]
            {
                LaunchRequestTime,
                VdaSelectedTime,
                VdaPowerOnTime,
                VdaPoweredOnTime,
                VdaRegisteredTime,
                VdaPrepareRequestTime,
                VdaReturnedTime,
                ValidateSessionTime
            }.Min();
            // When no stage time is set, the event's own timestamp stands in, so the method always
            // returns a value.
            return startTime ?? EventTime;
        }
        /// <summary>
        /// The argument must be an EventRecordWrittenEventArgs, or the cast throws
        /// InvalidCastException. The record must carry at least 26 properties in the order read
        /// below, and unboxing a null into bool, Guid or DateTime throws.
        /// </summary>
        public static BrokerSessionStartFailedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            BrokerSessionStartFailedPayload payload = null;

            IList<EventProperty> properties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Indices 18 to 25 are the stage times, in the same order that GetMinStartTime lists
            // them. Index 17 is unboxed straight to SessionFailureCode, so the boxed value must be
            // of that enum's underlying type.
            payload = new BrokerSessionStartFailedPayload { EventTime = ((DateTime)properties[0].Value).ToUniversalTime(), SessionKey = (Guid)properties[1].Value,
                MachineSid = (string)properties[2].Value, ClientIPAddress = (string)properties[3].Value, LaunchedViaIPAddress = (string)properties[4].Value, BrokeringUserSid = (string)properties[5].Value, BrokeringUserName = (string)properties[6].Value,
                BrokeringUpn = (string)properties[7].Value, BrokeringUserFullName = (string)properties[8].Value, IsApp = (bool)properties[9].Value, IsNonBrokered = (bool)properties[10].Value,
                ClientName = (string)properties[11].Value, ConnectedViaIPAddress = (string)properties[12].Value, IsSecureIca = (bool)properties[13].Value, Protocol = (string)properties[14].Value, IsAnonymous = (bool)properties[15].Value, DesktopGroupId = (Guid)properties[16].Value,
                FailureReason = (SessionFailureCode)properties[17].Value, LaunchRequestTime = ((DateTime)properties[18].Value).ToUniversalTime(), VdaSelectedTime = ((DateTime)properties[19].Value).ToUniversalTime(), VdaPowerOnTime = ((DateTime)properties[20].Value).ToUniversalTime(),
                VdaPoweredOnTime = ((DateTime)properties[21].Value).ToUniversalTime(), VdaRegisteredTime = ((DateTime)properties[22].Value).ToUniversalTime(), VdaPrepareRequestTime = ((DateTime)properties[23].Value).ToUniversalTime(),
                VdaReturnedTime = ((DateTime)properties[24].Value).ToUniversalTime(), ValidateSessionTime = ((DateTime)properties[25].Value).ToUniversalTime()
            };
            // Sentinel stage times become null so that GetMinStartTime ignores them instead of
            // taking the sentinel as the earliest time. The comparison uses the value after
            // ToUniversalTime.
            if(payload.LaunchRequestTime == NullDate)
            {
                payload.LaunchRequestTime = null;
            }
            if (payload.VdaSelectedTime == NullDate)
            {
                payload.VdaSelectedTime = null;
            }
            if (payload.VdaPowerOnTime == NullDate)
            {
                payload.VdaPowerOnTime = null;
            }
            if (payload.VdaPoweredOnTime == NullDate)
            {
                payload.VdaPoweredOnTime = null;
            }
            if (payload.VdaRegisteredTime == NullDate)
            {
                payload.VdaRegisteredTime = null;
            }
            if (payload.VdaPrepareRequestTime == NullDate)
            {
                payload.VdaPrepareRequestTime = null;
            }
            if (payload.VdaReturnedTime == NullDate)
            {
                payload.VdaReturnedTime = null;
            }
            if (payload.ValidateSessionTime == NullDate)
            {
                payload.ValidateSessionTime = null;
            }
            return payload;
        }
    }
}
