/*
 * Maps a machine-fault-state event record into a payload with the UTC time, the MachineSid string
 * and a MachineFaultStateCode value, read from positions 0 to 2 with no feature check.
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
    /// BrokerMachineFaultStateChangedPayload defines the BrokerMachineFaultStateChanged payload
    /// </summary>
    public class BrokerMachineFaultStateChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineFaultStateChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Fault State
        /// </summary>
        public MachineFaultStateCode FaultState { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineFaultStateChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineFaultStateChangedPayload</returns>
        public static BrokerMachineFaultStateChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Index 2 is unboxed straight into the enum, so it must box that enum's exact
            // underlying type. A number with no named member is still accepted and stored as is,
            // because enum casts do not check for defined values.
            return new BrokerMachineFaultStateChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                FaultState = (MachineFaultStateCode)eventProperties[2].Value
            };
        }
        #endregion
    }
}
