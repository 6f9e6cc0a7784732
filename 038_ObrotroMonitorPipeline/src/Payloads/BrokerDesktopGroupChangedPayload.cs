/*
 * Builds a payload from a changed-desktop-group event record, with the time at position 0
 * converted to UTC and the desktop group id at position 1, and runs no feature check.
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
    /// BrokerDesktopGroupChangedPayload defines the BrokerDesktopGroupChanged payload
    /// </summary>
    public class BrokerDesktopGroupChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerDesktopGroupChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// DesktopGroup Identifier
        /// </summary>
        public Guid DesktopGroupId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerDesktopGroupChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerDesktopGroupChangedPayload</returns>
        public static BrokerDesktopGroupChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Only EventRecordWrittenEventArgs is accepted; a null obj throws
            // NullReferenceException and another type throws InvalidCastException.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // The order matters: swapping positions 0 and 1 in the record would make the DateTime
            // unbox throw InvalidCastException.
            return new BrokerDesktopGroupChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                DesktopGroupId = (Guid)eventProperties[1].Value
            };
        }
        #endregion
    }
}
