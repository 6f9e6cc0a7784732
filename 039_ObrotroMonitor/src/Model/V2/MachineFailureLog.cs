#region
using System;
using Obrotro.Fma.Monitor.BrokerCodes;
#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// This class represents the Machine Failure Log model.
    /// </summary>
    /// <notes>
    /// THe repository of this log information is used in computing the MachineAvailabilityAt metric in the history of each Delivery Group.
    /// </notes>
    public class MachineFailureLog : EntityBase
    {
        /// <summary>
        /// Typed backing fields for the two code columns.
        /// </summary>
        private MachineFaultStateCode faultState;
        private DeregistrationReasonCode lastDeregisteredCode;

        /// <summary>
        /// One span of failure for a machine. A null FailureEndDate means the failure is still
        /// ongoing.
        /// </summary>
        public MachineFailureLog()
        {
            // 0 until the identity value is assigned.
            Id = 0; // Since this is an identity field 
        }

        /// <summary>
        /// Unique id of machine failure log which auto increments
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// The ID of the machine that has failed.
        /// </summary>
        public Guid MachineId { get; set; }



        /// <summary>
        /// The time and date when the failure state began
        /// </summary>
        public DateTime FailureStartDate { get; set; }

        /// <summary>
        /// The time and date when the failure state ended.
        /// </summary>
        public DateTime? FailureEndDate { get; set; }

        // Note these properties are part of the public model but are NOT serialized. 
        // NHibernate also ignores them as it is configured to access private fields for mapping purposes
        public Int32 FaultState
        {
            // Fault state as the integer of MachineFaultStateCode.
            get
            {
                return (int)faultState;
            }
            set
            {
                faultState = (MachineFaultStateCode)value;
            }
        }


        public Int32 LastDeregisteredCode
        {
            // De-registration code as the integer of DeregistrationReasonCode.
            get
            {
                return (int)lastDeregisteredCode;
            }
            set
            {
                lastDeregisteredCode = (DeregistrationReasonCode)value;
            }
        }

        /// <summary>
        /// Machine to which this failure log belongs too.
        /// </summary>
        public virtual Machine Machine { get; set; }


    }
}
