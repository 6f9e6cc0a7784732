namespace Obrotro.Monitor.Model.V1
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;
    using Enums;

    /// <summary>
    /// An instance of this class is a summary of a failure log
    /// for a specific failure category and a failure reason on a specific day.
    /// </summary>
    public class FailureLogSummary : EntityBase
    {
        /// <summary>
        /// Gets or sets FailureLogSummary Id field.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the date of the summary.
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets the Desktop Group Id field to which 
        /// the machine associated with the failure belongs.
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        /// <summary>
        /// Gets or sets the Desktop Group object which is associated
        /// with the Failure Log Summary object.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        /// This V1 version keeps the category as a mapped int, as the current FailureLogSummary
        /// does.
        /// </summary>
        private FailureCategory failureCategory;
        /// <summary>
        ///  Gets or sets the FailureCategory Id field.
        ///  Possible values are.
        ///  MachineFailure = 1,
        ///  SessionPreparationFailure = 2,
        ///  RuntimeFailure = 3
        /// </summary>
        public int FailureCategory { get { return (int)failureCategory; } set { failureCategory = (FailureCategory)value; } }

        /// <summary>
        /// Gets or sets the database value of the failure reason.
        /// </summary>
        public int FailureCode { get; set; }

        /// <summary>
        /// Gets or sets Failure Count which represent the number of failures that occurred
        /// for the particular failure category and failure code for a desktop group.
        /// </summary>
        public int FailureCount { get; set; }

        /// <summary>
        /// Holds the summary granularity as a plain integer; this code gives it no unit.
        /// </summary>
        public int Granularity { get; set; }
    

        // Read by the later read side (V1 session repository); not mapped, as no schema of the tree holds them.
        [NotMapped]
        public FailurePath FailurePath { get; set; }

        [NotMapped]
        public double FailureDuration { get; set; }

        [NotMapped]
        public DateTime Day { get; set; }

        [NotMapped]
        public string MachineOrDeliveryGroupName { get; set; }
    }
}
