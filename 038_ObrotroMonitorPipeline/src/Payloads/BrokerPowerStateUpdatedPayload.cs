/*
 * Maps a power-state event record into a payload with the UTC time, the MachineSid string, a
 * PowerStateCode value, and the hosting server and hosted machine names. It reads positions 0 to 4
 * and runs no feature check.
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
    /// <summary>
    /// BrokerPowerStateUpdatedPayload defines the BrokerPowerStateUpdated payload
    /// </summary>
    public class BrokerPowerStateUpdatedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerPowerStateUpdated", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Power State
        /// </summary>
        public PowerStateCode PowerState { get; set; }

        /// <summary>
        /// HostingServerName
        /// </summary>
        public string HostingServerName { get; set; }

        /// <summary>
        /// HostedMachineName
        /// </summary>
        public string HostedMachineName { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerPowerStateUpdatedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerPowerStateUpdatedPayload</returns>
        public static BrokerPowerStateUpdatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The argument must be EventRecordWrittenEventArgs; a null obj throws
            // NullReferenceException.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // A record with fewer than five properties makes the indexer throw. The three strings
            // may be null, but index 2 must box PowerStateCode's exact underlying type or unboxing
            // throws InvalidCastException. A local 07:00 at UTC+5 becomes 02:00 UTC.
            return new BrokerPowerStateUpdatedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                PowerState = (PowerStateCode)eventProperties[2].Value,
                HostingServerName = (string)eventProperties[3].Value,
                HostedMachineName = (string)eventProperties[4].Value
            };
        }
        #endregion
    }
}
