using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerLaunchResourceFailedPayload defines the BrokerLaunchResourceFailed payload
    /// </summary>
    public class BrokerLaunchResourceFailedPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerLaunchResourceFailed", 2, FromEvent);

        #region Properties
        /// <summary>
        /// SessionKey Identifier
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// DesktopGroup Identifier
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Client IpAddress
        /// </summary>
        public string ClientIPAddress { get; set; }

        /// <summary>
        /// LaunchedVia IpAddress
        /// </summary>
        public string LaunchedViaIPAddress { get; set; }

        /// <summary>
        /// Brokering Time
        /// </summary>
        public long BrokeringTime { get; set; }

        /// <summary>
        /// Brokering UserSid
        /// </summary>
        public string BrokeringUserSid { get; set; }

        /// <summary>
        /// Brokering User Account
        /// </summary>
        public string BrokeringUserName { get; set; }

        /// <summary>
        /// Brokering User Domain
        /// </summary>
        public string BrokeringDomainName { get; set; }

        /// <summary>
        /// Upn of the Brokering User 
        /// </summary>
        public string BrokeringUpn { get; set; }

        /// <summary>
        /// Brokering User Full name
        /// </summary>
        public string BrokeringUserFullName { get; set; }

        /// <summary>
        /// FailureReason
        /// </summary>
        public SessionFailureCode FailureReason { get; set; }

        /// <summary>
        /// Is Anonymous
        /// </summary>
        public bool IsAnonymous { get; set; }

        /// <summary>
        /// Application Id
        /// </summary>
        public Guid ApplicationId { get; set; }

        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerLaunchResourceFailedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerLaunchResourceFailedPayload</returns>
        public static BrokerLaunchResourceFailedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The event must carry at least 15 properties, indexed 0 to 14, or the reads below
            // throw. Unlike the application payloads, this one ignores the feature check and is
            // always built.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Positions matter here. Index 2 is the desktop group, whereas the launch payload has
            // the machine SID there. Index 6 must unbox as long and index 13 as bool. String casts
            // accept null, but the value-type casts throw on a null property value. Only the event
            // time is converted to UTC, and BrokeringTime is kept as received.
            return new BrokerLaunchResourceFailedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                SessionKey = (Guid)eventProperties[1].Value,
                DesktopGroupId = (Guid)eventProperties[2].Value,
                MachineSid = (string)eventProperties[3].Value,
                ClientIPAddress = (string)eventProperties[4].Value,
                LaunchedViaIPAddress = (string)eventProperties[5].Value,
                BrokeringTime = (long)eventProperties[6].Value,
                BrokeringUserSid = (string)eventProperties[7].Value,
                BrokeringUserName = (string)eventProperties[8].Value,
                BrokeringDomainName = (string)eventProperties[9].Value,
                BrokeringUpn = (string)eventProperties[10].Value,
                BrokeringUserFullName = (string)eventProperties[11].Value,
                FailureReason = (SessionFailureCode)eventProperties[12].Value,
                IsAnonymous = (bool)eventProperties[13].Value,
                ApplicationId = (Guid)eventProperties[14].Value
            };
        }
        #endregion
    }
}
