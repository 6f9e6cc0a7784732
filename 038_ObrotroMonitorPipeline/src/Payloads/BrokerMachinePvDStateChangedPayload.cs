/*
 * Maps an event record about a machine's PvdState into a payload with the UTC time, the MachineSid
 * string and a PvdStateCode value, read from positions 0 to 2 with no feature check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerMachinePvDStateChangedPayload defines the BrokerMachinePvDStateChanged payload
    /// </summary>
    public class BrokerMachinePvDStateChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachinePvDStateChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Pvd state
        /// </summary>
        public PvdStateCode PvdState { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachinePvDStateChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachinePvDStateChangedPayload</returns>
        public static BrokerMachinePvDStateChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Only EventRecordWrittenEventArgs is accepted; a null obj throws
            // NullReferenceException.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Unboxing into PvdStateCode requires the boxed value to have the enum's exact
            // underlying type. A number with no named member is kept as is, because the cast does
            // not check for defined values.
            return new BrokerMachinePvDStateChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                PvdState = (PvdStateCode)eventProperties[2].Value
            };
        }
        #endregion
    }
}
