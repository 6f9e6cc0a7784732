/*
 * Turns a raw event-log record about an application that failed to start into a payload with UTC
 * time, session key, application id and failure code, or returns null when neither feature check
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.InterService;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerApplicationStartFailedPayload defines the BrokerApplicationStartFailed payload
    /// </summary>
    public class BrokerApplicationStartFailedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 2 and FromEvent into one shared static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerApplicationStartFailed", 2, FromEvent);

        /// <summary>
        /// SessionKey for Application
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// ApplicationId for Application
        /// </summary>
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// FailureReason
        /// </summary>
        public ApplicationFailureCode FailureReason { get; set; }

        /// <summary>
        /// Create a BrokerApplicationStartFailedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerApplicationStartFailedPayload</returns>
        public static BrokerApplicationStartFailedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // Stays null when both checks fail, and that null is what the method returns.
            BrokerApplicationStartFailedPayload payload = null;
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // These are the same two checks as in the application-deleted payload; the second runs
            // only if the first is false.
            if (FeatureCheck.CheckCurrentSupport(ApplicationMonitorData, virtualSiteFeatureCheck)
                 || FeatureCheck.CheckCurrentSupport("AppCentricTroubleshooting", virtualSiteFeatureCheck))
            {
                // Four positional properties are read, so a record with fewer than four makes the
                // indexer throw. Index 3 must box exactly the enum's underlying type, because
                // unboxing to an enum fails on any other numeric type, for example a boxed long.
                payload = new BrokerApplicationStartFailedPayload
                {
                  EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                  SessionKey = (Guid)eventProperties[1].Value,
                  ApplicationId = (Guid)eventProperties[2].Value,
                  FailureReason = (ApplicationFailureCode)eventProperties[3].Value,
                };
            }
            return payload;
        }
    }
}
