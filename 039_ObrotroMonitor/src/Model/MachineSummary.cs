using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class Machine Summary.
    /// </summary>
    public class MachineSummary: EntityBase
    {
        #region Instantiation

        /// <summary>
        /// Zero before insert; the database identity is expected to assign the real key.
        /// </summary>
        public MachineSummary()
        {
            // EntityBase has already set CreatedDate and ModifiedDate to the current UTC time at
            // this point.
            Id = 0;
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Gets or sets Machine Summary Id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets Machine Summary Date with UTC Format.
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets MachineSummary Desktop Group Id.
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        /// <summary>
        /// Gets or sets MachineSummary DesktopGroup.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets the count of Powered On Machines in a machine Summary.
        /// </summary>
        public int PoweredOnMachinesCount { get; set; }

        /// <summary>
        /// Gets or sets the count of Registered Machines in a machine Summary.
        /// </summary>
        public int RegisteredMachinesCount { get; set; }

        /// <summary>
        /// Gets or sets the count of Machines in Maintenance Mode in a machine Summary.
        /// </summary>
        public int MachinesInMaintenanceModeCount { get; set; }

        /// <summary>
        /// Gets or sets the count of Machines in a machine Summary.
        /// </summary>
        public int MachinesCount { get; set; }

        /// <summary>
        /// Gets or sets the granularity for MachineSummary.
        /// </summary>
        public int Granularity { get; set; }

        #endregion Public Properties
    }
}
