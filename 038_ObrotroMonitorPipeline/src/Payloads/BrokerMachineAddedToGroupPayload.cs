/*
 * Maps an event record about a machine added to a group into a payload with the UTC time, the
 * MachineSid string and the desktop group id, read from positions 0 to 2 with no feature check.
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
    /// BrokerMachineAddedToGroupPayload defines the BrokerMachineAddedToGroup payload
    /// </summary>
    public class BrokerMachineAddedToGroupPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineAddedToGroup", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// DesktopGroup Id
        /// </summary>
        public Guid DesktopGroupId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineAddedToGroupPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineAddedToGroupPayload</returns>
        public static BrokerMachineAddedToGroupPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // The MachineSid may come through as null, since a string cast accepts null, but a
            // null desktop group id throws NullReferenceException because Guid is a value type.
            return new BrokerMachineAddedToGroupPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                DesktopGroupId = (Guid)eventProperties[2].Value
            };
        }
        #endregion
    }
}
