/*
 * Maps a deregistration event record to a payload holding the UTC time, the MachineSid string, the
 * deregistration reason and the fault state. It reads four positional properties and runs no
 * feature check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerDeregisteredPayload defines the BrokerDeregistered payload
    /// </summary>
    public class BrokerDeregisteredPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerDeregistered", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Deregistration Reason
        /// </summary>
        public DeregistrationReasonCode DeregistrationReason { get; set; }

        /// <summary>
        /// Machine Fault State
        /// </summary>
        public MachineFaultStateCode FaultState { get; set; }

        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerDeregisteredPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerDeregisteredPayload</returns>
        public static BrokerDeregisteredPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // A wrong argument type throws InvalidCastException here, before any values are read.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // A null at index 1 still yields a null MachineSid, since casting null to string is
            // allowed. Indexes 2 and 3 must box each enum's exact underlying type, or unboxing
            // throws.
            return new BrokerDeregisteredPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                DeregistrationReason = (DeregistrationReasonCode)eventProperties[2].Value,
                FaultState = (MachineFaultStateCode)eventProperties[3].Value
            };
        }
        #endregion
    }
}
