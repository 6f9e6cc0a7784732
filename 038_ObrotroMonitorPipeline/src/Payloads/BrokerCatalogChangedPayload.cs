/*
 * Builds a payload from a changed-catalog event record, copying its time as UTC and its catalog id
 * with no feature check, so it returns a new object or throws.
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
    /// BrokerCatalogChangedPayload defines the BrokerCatalogChanged payload
    /// </summary>
    public class BrokerCatalogChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerCatalogChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Catalog Id
        /// </summary>
        public Guid CatalogId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerCatalogChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerCatalogChangedPayload</returns>
        public static BrokerCatalogChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // A null obj or an argument that is not EventRecordWrittenEventArgs fails here, before
            // any property is read.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // ToUniversalTime treats an Unspecified or Local time as local: 10:00 local at UTC+2
            // becomes 08:00 UTC, while a Utc-kind value is kept unchanged.
            return new BrokerCatalogChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                CatalogId = (Guid)eventProperties[1].Value
            };
        }
        #endregion
    }
}
