/*
 * Builds a payload for a machine's registration ending from a raw event-log record. VersionInfo
 * exposes FromEvent under the name BrokerRegistrationEnded, version 1. FromEvent casts its
 * argument to EventRecordWrittenEventArgs, reads twelve properties by fixed position and casts
 * each one to the matching property type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
	public class BrokerRegistrationEndedPayload : EventPayload
	{
		public static readonly BaseClasses.OpEventVersionInfo VersionInfo = new BaseClasses.OpEventVersionInfo("BrokerRegistrationEnded", 1, FromEvent);

		public string MachineSid { get; set; }

		public DeregistrationReasonCode DeregistrationReason { get; set; }

        public string MachineName { get; set; }

        public string MachineDnsName { get; set; }

        public string MachineIpAddress { get; set; }

        public string BrokerHostName { get; set; }

        public string OSType { get; set; }

        public string AgentVersion { get; set; }

        public bool IsMultisessionCapable { get; set; }

        public FunctionalLevelCode FunctionalLevel { get; set; }

        public Fma.Monitor.BrokerCodes.MachineFaultStateCode FaultState { get; set; }

        public static BrokerRegistrationEndedPayload FromEvent(object obj, IVirtualSiteFeatureCheck virtualSiteFeatureCheck)
		{
			// An argument of any other type fails here with InvalidCastException.
			var eventArgs = (EventRecordWrittenEventArgs)obj;
			var properties = eventArgs.EventRecord.Properties;
			// Positions 0 to 11 must line up with the property order below, and inserting a field
			// shifts every later index. The enum casts do not check that the number is a defined
			// member. A null value at position 9 makes the bool unboxing throw.
			return new BrokerRegistrationEndedPayload
			{
				EventTime = ((DateTime)properties[0].Value).ToUniversalTime(),
				MachineSid = (string)properties[1].Value,
				DeregistrationReason = (DeregistrationReasonCode)properties[2].Value,
                MachineName = (string)properties[3].Value,
                MachineDnsName = (string)properties[4].Value,
                MachineIpAddress = (string)properties[5].Value,
                BrokerHostName = (string)properties[6].Value,
                OSType = (string)properties[7].Value,
                AgentVersion = (string)properties[8].Value,
                IsMultisessionCapable = (bool)properties[9].Value,
                FunctionalLevel = (FunctionalLevelCode)properties[10].Value,
                FaultState = (MachineFaultStateCode) properties[11].Value,
            };
		}
	}
}
