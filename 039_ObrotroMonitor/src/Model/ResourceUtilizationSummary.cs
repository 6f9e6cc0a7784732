using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Resource Utilization Summary.
    /// </summary>
    public class ResourceUtilizationSummary: EntityBase
    {
        #region Instantiation

        /// <summary>
        /// Initializes a new instance of the ResourceUtilizationSummary.
        /// </summary>
        public ResourceUtilizationSummary()
        {
            // Default constructor
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Gets or sets resource Utilization Summary Date in UTC.
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets Machine Id for Resource Utilization.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets Machine for Resource Utilization.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets Desktop Group Id for the Machines in Resource Utilization.
        /// </summary>
        public Nullable<Guid> DesktopGroupId { get; set; }

        /// <summary>
        /// Gets or sets Desktop Group Machines in Resource Utilization.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets average cpu utilization in the resource utilization summary.
        /// </summary>
        public double AvgPercentCpu { get; set; }

        /// <summary>
        /// Gets or sets Peak cpu utilization in the resource utilization summary.
        /// </summary>
        public double PeakPercentCpu { get; set; }

        /// <summary>
        /// Gets or sets average used memory in the resource utilization summary.
        /// </summary>
        public double AvgUsedMemory { get; set; }

        /// <summary>
        /// Gets or sets Peak used memory in the resource utilization summary.
        /// </summary>
        public double PeakUsedMemory { get; set; }

        /// <summary>
        /// Gets or sets average total memory in the resource utilization summary.
        /// </summary>
        public double AvgTotalMemory { get; set; }

        /// <summary>
        /// Gets or sets total number of Session in the resource utilization summary.
        /// </summary>
        public Int16 TotalSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the granularity for resource utilization summary.
        /// </summary>
        public Int16 Granularity { get; set; }

        #endregion Public Properties
    }
}
