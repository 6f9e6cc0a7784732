/*
 * Builds a payload from an event record about a machine removed from a group, keeping the UTC
 * event time and the MachineSid string with no group id, and runs no feature check.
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
    /// BrokerMachineRemovedFromGroupPayload defines the BrokerMachineRemovedFromGroup payload
    /// </summary>
    public class BrokerMachineRemovedFromGroupPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineRemovedFromGroup", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }        
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineRemovedFromGroupPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineRemovedFromGroupPayload</returns>
        public static BrokerMachineRemovedFromGroupPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Only positions 0 and 1 are read, so any extra properties in the record are ignored.
            // A null at index 1 yields a null MachineSid.
            return new BrokerMachineRemovedFromGroupPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value
            };
        }
        #endregion
    }
}
