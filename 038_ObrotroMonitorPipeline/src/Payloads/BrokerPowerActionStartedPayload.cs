/*
 * Maps a started power action's event record into a payload with the UTC time, the MachineSid
 * string, the action id, the action type and the action reason. It reads positions 0 to 4 in that
 * order and runs no feature check.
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
    /// BrokerPowerActionStartedPayload defines the BrokerPowerActionStarted payload
    /// </summary>
    public class BrokerPowerActionStartedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerPowerActionStarted", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Action Id
        /// </summary>
        public long ActionId { get; set; }

        /// <summary>
        /// ActionType
        /// </summary>
        public PowerActionTypeCode ActionType { get; set; }

        /// <summary>
        /// top level action reason from scheduler/tool
        /// </summary>
        public PowerActionReasonCode ActionReason { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerPowerActionStartedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerPowerActionStartedPayload</returns>
        public static BrokerPowerActionStartedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Only EventRecordWrittenEventArgs is accepted; any other argument fails at this cast.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Unlike the completed payload, the action id is at position 2 here, after the
            // MachineSid. It must be a boxed long, so a boxed int throws. Positions 3 and 4 must
            // box each enum's exact underlying type, and undefined numbers are kept unchanged.
            return new BrokerPowerActionStartedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                ActionId = (long)eventProperties[2].Value,
                ActionType = (PowerActionTypeCode)eventProperties[3].Value,
                ActionReason = (PowerActionReasonCode)eventProperties[4].Value
            };
        }
        #endregion
    }
}
