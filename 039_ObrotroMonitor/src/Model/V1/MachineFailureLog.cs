namespace Obrotro.Monitor.Model.V1
{
    using System;
    using Fma.Monitor.BrokerCodes;

    /// <summary>
    /// An instance of this class holds the details of a failure that occurred on a machine.
    /// For every new failure that occurs on a machine a new instance of this class is added.
    /// </summary>
    public class MachineFailureLog : EntityBase
    {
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
        /// With no access modifier, this field is private by default.
        /// </summary>
        MachineFaultStateCode faultState;
        /// <summary>
        /// Gets or sets the fault state of the machine when this failure occurred.
        /// </summary>
        public int FaultState { get { return (int)faultState; } set { faultState = (MachineFaultStateCode)value; } }

        /// <summary>
        /// With no access modifier, this field is private by default and backs
        /// LastDeregisteredCode.
        /// </summary>
        DeregistrationReasonCode lastDeregisteredCode;
        /// <summary>
        /// Gets or sets the Last deregistered reason code value that was recorded and sent from the machine.
        /// This field tells the reason for machine failing after last attempt of registration.
        /// </summary>
        public int LastDeregisteredCode { get { return (int)lastDeregisteredCode; } set { lastDeregisteredCode = (DeregistrationReasonCode)value; } }
    };
}
