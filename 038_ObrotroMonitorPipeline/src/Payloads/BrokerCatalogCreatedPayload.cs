/*
 * Builds a payload from a created-catalog event record, taking position 0 as the event time in UTC
 * and position 1 as the catalog id, with no feature check.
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
    /// BrokerCatalogCreatedPayload defines the BrokerCatalogCreated payload
    /// </summary>
    public class BrokerCatalogCreatedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerCatalogCreated", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Catalog Id
        /// </summary>
        public Guid CatalogId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerCatalogCreatedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerCatalogCreatedPayload</returns>
        public static BrokerCatalogCreatedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Unboxing a null value into Guid throws NullReferenceException, and a non-Guid value
            // throws InvalidCastException; no default id is substituted.
            return new BrokerCatalogCreatedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                CatalogId = (Guid)eventProperties[1].Value
            };
        }
        #endregion
    }
}
