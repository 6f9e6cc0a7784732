#region

using System;
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Enums;

#endregion
 
namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// Daily or periodic count of one failure code for one delivery group.
    /// </summary>
    public class FailureLogSummary : EntityBase
    {
        private FailureCategory failureCategory;

        public FailureLogSummary()
        {
            // 0 until the identity value is assigned.
            Id = 0;
        }

        public long Id { get; set; }
        /// <summary>
        ///     The date the summary is recorded
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        ///     The desktop group that record belongs too.
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        /// <summary>
        /// Navigation for DesktopGroupId. The two must refer to the same group.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        ///     The failure category of the failure.
        /// </summary>
        public Int32 FailureCategory { get
            {
                // The category is stored as the integer of FailureCategory.
                return (int) failureCategory;
            }
            set
            {
                failureCategory = (FailureCategory) value;
            }
        }

        /// <summary>
        ///     The failure code. E.g., UserFailures codes 680 and 720. This is passed back to the client as normally this is not
        ///     surfaced to the user (such as in the case of ICA).
        /// </summary>
        public Int32 FailureCode { get; set; }

        /// <summary>
        ///     The number of instances of this failure for the given date. This together with the FailureCategory forms the
        ///     aggregation for the metrics.
        /// </summary>
        public Int32 FailureCount { get; set; }

        /// <summary>
        ///     The granularity of the metric aggregation unit: 1 being 1 hour. Note that the utility can dynamically increase this
        ///     time period but will not adjust existing rows.
        /// </summary>
        public Int32 Granularity { get; set; }
    

        // Read by the later read side (V2 session repository); not mapped, as no schema of the tree holds them.
        [NotMapped]
        public long FailureLogId { get; set; }

        [NotMapped]
        public UserDataTransfer User { get; set; }

        [NotMapped]
        public MachineDataTransfer ConnectedMachine { get; set; }

        [NotMapped]
        public bool? ConnectedWithHCD { get; set; }

        [NotMapped]
        public bool? AutoLaunchDesktop { get; set; }

        [NotMapped]
        public int? FailurePhaseEnum { get; set; }

        [NotMapped]
        public int? FailureCategoryEnum { get; set; }

        [NotMapped]
        public DateTime? StartDate { get; set; }

        [NotMapped]
        public DateTime? EndDate { get; set; }

        [NotMapped]
        public Guid? SessionId { get; set; }

        [NotMapped]
        public string ApplicationName { get; set; }

        [NotMapped]
        public string ApplicationInstance { get; set; }

        [NotMapped]
        public string ApplicationOwner { get; set; }

        [NotMapped]
        public string ProcessNames { get; set; }
    }
}
