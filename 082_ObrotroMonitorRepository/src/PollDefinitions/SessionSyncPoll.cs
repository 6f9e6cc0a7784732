/*
 * Holds two poll shapes used to sync live state: SessionSyncPoll reads broker Session records
 * keyed by SessionKey, and MachineSyncPoll reads Machine records keyed by SID. Each converts only
 * its state fields into a Session or Machine model, passing string codes through ConvertEnum with
 * a fallback value and copying dates as they are.
 */
using System;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    /// <summary>
    /// Carries only connection state, its change time and the idle start; a null IdleSince leaves
    /// SessionIdleTime null, while SessionStateChangeTime is non-nullable and so is always set.
    /// </summary>
    public class SessionSyncPoll : PollableType
    {
        public override Type ModelType => typeof(SessionSyncPoll);

        public override string BrokerObjectType => "Session";
        public override string BrokerKeyName => "SessionKey";

        [BrokerPoll]
        public Guid SessionKey { get; set; }

        [BrokerPoll]
        public string SessionState { get; set; }

        [BrokerPoll]
        public DateTime SessionStateChangeTime { get; set; }

        [BrokerPoll]
        public DateTime? IdleSince { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            return new Session
            {
                SessionKey = SessionKey,
                ConnectionState = SessionState.ConvertEnum(ConnectionState.Unknown),
                ConnectionStateChangeDate = SessionStateChangeTime,
                SessionIdleTime = IdleSince
            };
        }
    }

    /// <summary>
    /// Machines are matched by the SID string rather than a Guid, and Sid is the only identity the
    /// converted model receives.
    /// </summary>
    public class MachineSyncPoll : PollableType
    {
        public override Type ModelType => typeof(MachineSyncPoll);

        public override string BrokerObjectType => "Machine";
        public override string BrokerKeyName => "SID";

        [BrokerPoll]
        public string SID { get; set; }

        [BrokerPoll]
        public string RegistrationState { get; set; }

        [BrokerPoll]
        public string LastDeregistrationReason { get; set; }

        [BrokerPoll]
        public DateTime? LastDeregistrationTime { get; set; }

        [BrokerPoll]
        public string PowerState { get; set; }

        [BrokerPoll]
        public string FaultState { get; set; }

        /// <summary>
        /// Every machine converted here is given the Vda role. Unknown registration becomes
        /// Unregistered, and the other codes fall back to None or Unknown.
        /// </summary>
        public override EntityBase ConvertPollToModel()
        {
            return new Machine
            {
                Sid = SID,
                CurrentRegistrationState = RegistrationState.ConvertEnum(Model.Enums.RegistrationState.Unregistered),
                LastDeregisteredCode = LastDeregistrationReason.ConvertEnum(Fma.Monitor.BrokerCodes.DeregistrationReasonCode.None),
                LastDeregisteredDate = LastDeregistrationTime,
                CurrentPowerState = PowerState.ConvertEnum(Fma.Monitor.BrokerCodes.PowerStateCode.Unknown),
                MachineRole = (int)MachineRole.Vda,
                FaultState = FaultState.ConvertEnum(Fma.Monitor.BrokerCodes.MachineFaultStateCode.None)
            };
        }
    }
}
