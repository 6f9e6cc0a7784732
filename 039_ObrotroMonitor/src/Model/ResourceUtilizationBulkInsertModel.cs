using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents the model class for table ResourceUtilization.
    /// </summary>
    [TableInfo(Name = "ResourceUtilization")]
    public class ResourceUtilizationBulkInsertModel
    {
        #region Instantiation

        /// <summary>
        /// Default constructor of the ResourceUtilizationBulkInsertModel class
        /// This class is a ghost class model for bulk inserts
        /// </summary>
        public ResourceUtilizationBulkInsertModel()
        {
            // Default constructor
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Gets or sets resource utilization CollectedDate Date in UTC format.
        /// </summary>
        public DateTime CollectedDate { get; set; }

        /// <summary>
        /// Gets or sets resource utilization percent cpu in UTC Date Format.
        /// </summary>
        public double PercentCpu { get; set; }

        /// <summary>
        /// Gets or sets resource utilization used memory in UTC Date Format.
        /// </summary>
        public double UsedMemory { get; set; }

        /// <summary>
        /// Gets or sets resource utilization total memory in UTC Date Format.
        /// </summary>
        public double TotalMemory { get; set; }

        /// <summary>
        /// Gets or sets resource utilization session count in UTC Date Format.
        /// </summary>
        public Int16 SessionCount { get; set; }

        /// <summary>
        /// Gets or sets resource utilization date in UTC when object is created.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Gets or sets resource utilization date modified in UTC.
        /// </summary>
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Gets or sets Machine Id for which Resource Utilization is Monitoring.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets Desktop Group within which Resource Utilization is Monitoring.
        /// </summary>
        public Guid? DesktopGroupId { get; set; }

        #endregion Public Properties
    }
}
