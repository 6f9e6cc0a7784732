/*
 * Builds a payload from a changed-hypervisor-connection event record, taking the UTC event time
 * from position 0 and the hypervisor id from position 1, and runs no feature check.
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
    /// BrokerHypervisorConnectionChangedPayload defines the BrokerHypervisorConnectionChanged payload
    /// </summary>
    public class BrokerHypervisorConnectionChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerHypervisorConnectionChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Hypervisor Id
        /// </summary>
        public Guid HypervisorId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerHypervisorConnectionChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerHypervisorConnectionChangedPayload</returns>
        public static BrokerHypervisorConnectionChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Both values are unboxed, so a null or wrongly typed value at either index throws,
            // and no partly filled payload is returned.
            return new BrokerHypervisorConnectionChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                HypervisorId = (Guid)eventProperties[1].Value
            };
        }
        #endregion
    }
}
