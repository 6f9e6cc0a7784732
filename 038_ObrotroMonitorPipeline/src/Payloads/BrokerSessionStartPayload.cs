/*
 * Turns a written event-log record about a broker session start into a payload and exposes the
 * earliest known launch-stage time. FromEvent reads 31 properties by fixed position, covering the
 * brokering user, the client, the untrusted user details and eight stage times, and converts each
 * time to UTC. Stage times equal to the inherited NullDate sentinel are then set to null, so
 * GetMinStartTime sees only real values and otherwise falls back to EventTime. VersionInfo pairs
 * "BrokerSessionStart" and version 1 with FromEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class BrokerSessionStartPayload : EventPayload
    {
        /// <summary>
        /// Static registration entry that hands FromEvent to OpEventVersionInfo as the factory for
        /// this event name and version.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerSessionStart", 1, FromEvent);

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
        public string ClientVersion { get; set; }
        public string ClientPlatform { get; set; }
        public string ConnectedViaIPAddress { get; set; }
        public bool IsSecureIca { get; set; }
        public string Protocol { get; set; }
        public string UntrustedUserSid { get; set; }
        public string UntrustedUserName { get; set; }
        public string UntrustedUserDomainName { get; set; }
        public string UntrustedUserUpn { get; set; }
        public string UntrustedUserFullName { get; set; }
        public bool IsAnonymous { get; set; }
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
        /// nulls and gives null only if all are null. Example: VdaRegisteredTime 09:15:40,
        /// ValidateSessionTime 09:15:45 and the rest null gives 09:15:40.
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
            // With every stage time null, the event timestamp is returned instead, so callers
            // always get a DateTime.
            return startTime ?? EventTime;
        }
        /// <summary>
        /// The argument must be an EventRecordWrittenEventArgs, or the cast throws
        /// InvalidCastException. The record needs at least 31 properties in the order read below;
        /// indexing past the end, or unboxing a null into bool, Guid or DateTime, throws.
        /// </summary>
        public static BrokerSessionStartPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            BrokerSessionStartPayload payload = null;

            IList<EventProperty> properties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Indices 12 and 13 carry the client version and platform, 17 to 21 the untrusted user
            // details, and 23 to 30 the stage times in GetMinStartTime's order. String casts
            // accept null, while the bool, Guid and DateTime casts throw on null.
            payload = new BrokerSessionStartPayload { EventTime = ((DateTime)properties[0].Value).ToUniversalTime(), SessionKey = (Guid)properties[1].Value, MachineSid = (string)properties[2].Value, ClientIPAddress = (string)properties[3].Value,
                LaunchedViaIPAddress = (string)properties[4].Value, BrokeringUserSid = (string)properties[5].Value, BrokeringUserName = (string)properties[6].Value, BrokeringUpn = (string)properties[7].Value, BrokeringUserFullName = (string)properties[8].Value,
                IsApp = (bool)properties[9].Value, IsNonBrokered = (bool)properties[10].Value, ClientName = (string)properties[11].Value, ClientVersion = (string)properties[12].Value, ClientPlatform = (string)properties[13].Value, ConnectedViaIPAddress = (string)properties[14].Value,
                IsSecureIca = (bool)properties[15].Value, Protocol = (string)properties[16].Value, UntrustedUserSid = (string)properties[17].Value, UntrustedUserName = (string)properties[18].Value, UntrustedUserDomainName = (string)properties[19].Value,
                UntrustedUserUpn = (string)properties[20].Value, UntrustedUserFullName = (string)properties[21].Value, IsAnonymous = (bool)properties[22].Value, LaunchRequestTime = ((DateTime)properties[23].Value).ToUniversalTime(), VdaSelectedTime = ((DateTime)properties[24].Value).ToUniversalTime(),
                VdaPowerOnTime = ((DateTime)properties[25].Value).ToUniversalTime(), VdaPoweredOnTime = ((DateTime)properties[26].Value).ToUniversalTime(), VdaRegisteredTime = ((DateTime)properties[27].Value).ToUniversalTime(), VdaPrepareRequestTime = ((DateTime)properties[28].Value).ToUniversalTime(),
                VdaReturnedTime = ((DateTime)properties[29].Value).ToUniversalTime(), ValidateSessionTime = ((DateTime)properties[30].Value).ToUniversalTime()
            };
            // Sentinel stage times become null so that GetMinStartTime skips them instead of
            // choosing the sentinel as the minimum. The check compares the value after it has
            // passed through ToUniversalTime.
            if (payload.LaunchRequestTime == NullDate)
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
