/*
 * Builds a payload from a deleted-desktop-group event record, with the time at position 0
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
    /// BrokerDesktopGroupDeletedPayload defines the BrokerDesktopGroupDeleted payload
    /// </summary>
    public class BrokerDesktopGroupDeletedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerDesktopGroupDeleted", 1, FromEvent);

        #region Properties
        /// <summary>
        /// DesktopGroup Identifier
        /// </summary>
        public Guid DesktopGroupId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerDesktopGroupDeletedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerDesktopGroupDeletedPayload</returns>
        public static BrokerDesktopGroupDeletedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // A record holding fewer than two properties makes the indexer throw, and a value at
            // index 1 that is not a boxed Guid throws InvalidCastException.
            return new BrokerDesktopGroupDeletedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                DesktopGroupId = (Guid)eventProperties[1].Value
            };
        }
        #endregion
    }
}
