/*
 * Maps a completed power action's event record into a payload with the UTC time, the action id,
 * the exit flag, an error message, the MachineSid string and a failure reason. It reads positions
 * 0 to 5 in that order and runs no feature check.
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
    /// BrokerPowerActionCompletedPayload defines the BrokerPowerActionCompleted payload
    /// </summary>
    public class BrokerPowerActionCompletedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerPowerActionCompleted", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Action Id
        /// </summary>
        public long ActionId { get; set; }

        /// <summary>
        /// ExitCode
        /// </summary>
        public bool ExitCode { get; set; }

        /// <summary>
        /// ErrorMessage
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// FailureReason
        /// </summary>
        public DeregistrationReasonCode FailureReason { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerPowerActionCompletedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerPowerActionCompletedPayload</returns>
        public static BrokerPowerActionCompletedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Throws InvalidCastException if obj is another type, and NullReferenceException if
            // obj is null.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // Index 1 must be a boxed long: a boxed int throws InvalidCastException despite
            // fitting, because unboxing needs the exact type. Index 2 must be a boxed bool.
            // Indexes 3 and 4 may be null strings. Index 5 must box the exact underlying type of
            // DeregistrationReasonCode.
            return new BrokerPowerActionCompletedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                ActionId = (long)eventProperties[1].Value,
                ExitCode = (bool)eventProperties[2].Value,
                ErrorMessage = (string)eventProperties[3].Value,
                MachineSid = (string)eventProperties[4].Value,
                FailureReason = (DeregistrationReasonCode)eventProperties[5].Value
            };
        }
        #endregion
    }
}
