using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerLaunchResourcePayload defines the BrokerLaunchResource payload
    /// </summary>
    public class BrokerLaunchResourcePayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerLaunchResource", 2, FromEvent);

        #region Properties
        /// <summary>
        /// SessionKey Identifier
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Is a reconnect?
        /// </summary>
        public bool IsReconnect { get; set; }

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
        /// Is Application
        /// </summary>
        public bool IsApp { get; set; }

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
        /// Create a BrokerLaunchResourcePayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerLaunchResourcePayload</returns>
        public static BrokerLaunchResourcePayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The event must carry at least 15 properties, indexed 0 to 14. No feature check
            // applies, so a payload is always built, even for application launches.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // The field order differs from the failed-launch event: index 2 is the machine SID and
            // index 3 the reconnect flag. Index 12 here is IsApp rather than a failure code.
            // Value-type casts throw on null, while string casts pass null through.
            return new BrokerLaunchResourcePayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                SessionKey = (Guid)eventProperties[1].Value,
                MachineSid = (string)eventProperties[2].Value,
                IsReconnect = (bool)eventProperties[3].Value,
                ClientIPAddress = (string)eventProperties[4].Value,
                LaunchedViaIPAddress = (string)eventProperties[5].Value,
                BrokeringTime = (long)eventProperties[6].Value,
                BrokeringUserSid = (string)eventProperties[7].Value,
                BrokeringUserName = (string)eventProperties[8].Value,
                BrokeringDomainName = (string)eventProperties[9].Value,
                BrokeringUpn = (string)eventProperties[10].Value,
                BrokeringUserFullName = (string)eventProperties[11].Value,
                IsApp = (bool)eventProperties[12].Value,
                IsAnonymous = (bool)eventProperties[13].Value,
                ApplicationId = (Guid)eventProperties[14].Value
            };
        }
        #endregion
    }
}
