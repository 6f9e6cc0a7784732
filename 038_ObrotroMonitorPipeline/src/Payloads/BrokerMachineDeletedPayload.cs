/*
 * Builds a payload from a machine-deleted event record, keeping the UTC event time and the
 * MachineSid string, and runs no feature check.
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
    /// BrokerMachineDeletedPayload defines the BrokerMachineDeleted payload
    /// </summary>
    public class BrokerMachineDeletedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineDeleted", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineDeletedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineDeletedPayload</returns>
        public static BrokerMachineDeletedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Only EventRecordWrittenEventArgs is accepted; any other argument fails at this cast.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Time conversion can cross midnight: a local 00:30 at UTC+2 becomes 22:30 UTC the day
            // before. A null MachineSid is passed through unchanged.
            return new BrokerMachineDeletedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value
            };
        }
        #endregion
    }
}
