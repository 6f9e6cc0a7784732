/*
 * Maps a maintenance-mode event record into a payload with the UTC time, the MachineSid string and
 * the maintenance flag, read from positions 0 to 2 with no feature check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerMachineMaintenanceModeChangedPayload defines the BrokerMachineMaintenanceModeChanged payload
    /// </summary>
    public class BrokerMachineMaintenanceModeChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineMaintenanceModeChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Maintenance Mode
        /// </summary>
        public bool IsInMaintenanceMode { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineMaintenanceModeChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineMaintenanceModeChangedPayload</returns>
        public static BrokerMachineMaintenanceModeChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The argument must be EventRecordWrittenEventArgs; anything else throws before a
            // property is read.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Index 2 must be a boxed bool, so a boxed integer or a string such as "true" throws
            // InvalidCastException. A record with fewer than three properties makes the indexer
            // throw.
            return new BrokerMachineMaintenanceModeChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                IsInMaintenanceMode = (bool)eventProperties[2].Value
            };
        }
        #endregion
    }
}
