namespace Obrotro.Monitor.Model
{
    using System;
    using Obrotro.Fma.Monitor.BrokerCodes;

    /// <summary>
    /// An instance of this class holds the details of a failure that occurred on a machine.
    /// For every new failure that occurs on a machine a new instance of this class is added.
    /// </summary>
    public class MachineFailureLog : EntityBase
    {
        /// <summary>
        /// These enum fields hold the real values; the int properties expose them as integers for
        /// database mapping.
        /// </summary>
        private MachineFaultStateCode faultState;
        /// <summary>
        /// DeregistrationReasonCode comes from the broker codes namespace, so its numbers follow
        /// that enum, not one in this model.
        /// </summary>
        private DeregistrationReasonCode lastDeregisteredCode;
        /// <summary>
        /// A null FailureEndDate marks a failure that has not yet ended; each new failure adds a
        /// new row.
        /// </summary>
        public MachineFailureLog()
        {
            // Zero marks the log entry as new; a stored entry carries its database key here
            // instead.
            this.Id = 0;
        }

        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the machine Id field of the associated machine object.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets the machine object which is associated with the Machine Failure Log object.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets the failure Start date of the failure.
        /// </summary>
        public DateTime FailureStartDate { get; set; }

        /// <summary>
        /// Gets or sets the failure End date of the failure.
        /// </summary>
        public DateTime? FailureEndDate { get; set; }

        /// <summary>
        /// Gets or sets the fault state of the machine when this failure occurred.
        /// </summary>
        public int FaultState { get { return (int)faultState; } set { faultState = (MachineFaultStateCode)value; } }

        /// <summary>
        /// Gets or sets the Last deregistered reason code value that was recorded and sent from the machine.
        /// This field tells the reason for machine failing after last attempt of registration.
        /// </summary>
        public int LastDeregisteredCode { get { return (int)lastDeregisteredCode; } set { lastDeregisteredCode = (DeregistrationReasonCode)value; } }
    };
}
