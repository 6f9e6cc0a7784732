/*
 * Maps an event record about a machine's connection setting into a payload with the UTC time, the
 * MachineSid string and a WindowsConnectionSettingCode value. It reads positions 0 to 2 and runs
 * no feature check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    /// <summary>
    /// BrokerMachineWindowsConnectionSettingChangedPayload defines the BrokerMachineWindowsConnectionSettingChanged payload
    /// </summary>
    public class BrokerMachineWindowsConnectionSettingChangedPayload : EventPayload
    {
        /// <summary>
        /// Bundles the event name, version 1 and FromEvent into one static value.
        /// </summary>
        public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerMachineWindowsConnectionSettingChanged", 1, FromEvent);

        #region Properties
        /// <summary>
        /// Machine Sid
        /// </summary>
        public string MachineSid { get; set; }

        /// <summary>
        /// WindowsConnectionSetting
        /// </summary>
        public WindowsConnectionSettingCode WindowsConnectionSetting { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Create a BrokerMachineWindowsConnectionSettingChangedPayload from an event
        /// </summary>
        /// <param name="obj">event object</param>
        /// <param name="virtualSiteFeatureCheck"></param>
        /// <returns>BrokerMachineWindowsConnectionSettingChangedPayload</returns>
        public static BrokerMachineWindowsConnectionSettingChangedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
        {
            // The argument must be EventRecordWrittenEventArgs; anything else throws before a
            // property is read.
            IList<EventProperty> eventProperties = ((EventRecordWrittenEventArgs)obj).EventRecord.Properties;
            // A local 18:00 at UTC-3 becomes 21:00 UTC. Index 2 must box the enum's exact
            // underlying type or unboxing throws InvalidCastException, and a number with no named
            // member is stored unchanged.
            return new BrokerMachineWindowsConnectionSettingChangedPayload
            {
                EventTime = ((DateTime)eventProperties[0].Value).ToUniversalTime(),
                MachineSid = (string)eventProperties[1].Value,
                WindowsConnectionSetting = (WindowsConnectionSettingCode)eventProperties[2].Value
            };
        }
        #endregion
    }
}
