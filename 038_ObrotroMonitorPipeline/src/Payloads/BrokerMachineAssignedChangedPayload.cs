/*
 * Maps a machine-assignment-changed event record into a payload with the UTC time, the MachineSid
 * string and the assigned flag, read from positions 0 to 2 with no feature check.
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
    /// BrokerMachineAssignedChangedPayload defines the BrokerMachineAssignedChanged payload
    /// </summary>
    public class BrokerMachineAssignedChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineAssignedChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Is Assigned
        /// </summary>
        public bool IsAssigned { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineAssignedChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineAssignedChangedPayload</returns>
        public static BrokerMachineAssignedChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Only EventRecordWrittenEventArgs is accepted; any other argument fails at this cast.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Index 2 must be a boxed bool: a boxed 0 or 1 integer throws InvalidCastException
            // instead of becoming false or true, and a null throws NullReferenceException.
            return new BrokerMachineAssignedChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                IsAssigned = (bool)eventProperties[2].Value
            };
        }
        #endregion
    }
}
