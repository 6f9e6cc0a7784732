/*
 * Maps an event record about a machine's catalog change into a payload with the UTC time, the
 * MachineSid string and the catalog id, read from positions 0 to 2 with no feature check.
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
    /// BrokerMachineCatalogChangedPayload defines the BrokerMachineCatalogChanged payload
    /// </summary>
    public class BrokerMachineCatalogChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineCatalogChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Catalog Id
        /// </summary>
        public Guid CatalogId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineCatalogChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineCatalogChangedPayload</returns>
        public static BrokerMachineCatalogChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The argument must be EventRecordWrittenEventArgs; anything else throws before a
            // property is read.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // A record with fewer than three properties makes the indexer throw. A null catalog id
            // throws on unboxing, while a null MachineSid is kept as null.
            return new BrokerMachineCatalogChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                CatalogId = (Guid)eventProperties[2].Value
            };
        }
        #endregion
    }
}
