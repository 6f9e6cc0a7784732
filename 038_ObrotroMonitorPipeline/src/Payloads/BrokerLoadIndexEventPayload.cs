using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerLoadIndexEventPayload defines the BrokerLoadIndex payload
    /// </summary>
    public class BrokerLoadIndexEventPayload : EventPayload
    {
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerLoadIndexEvent", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// Load Index Data
        /// </summary>    
        public string LoadIndexData { get; set; }

        /// <summary>
        /// Effective Load Index
        /// </summary>
        public int EffectiveLoadIndex { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerLoadIndexEventPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerLoadIndexEventPayload</returns>
        public static BrokerLoadIndexEventPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The event argument must be an EventRecordWrittenEventArgs. No feature check applies,
            // so a payload is always built.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // The load index data is kept as the raw string from property 2. Property 3 must unbox
            // as int, and a long or short value would throw here.
            return new BrokerLoadIndexEventPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                LoadIndexData = (string)eventProperties[2].Value,
                EffectiveLoadIndex = (int)eventProperties[3].Value
            };
        }
        #endregion
    }
}
