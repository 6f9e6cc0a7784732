using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents the DesktopOS - Desktop Summary information
    /// </summary>
    public class DesktopOSDesktopSummary : EntityBase 
    {
        #region Instantiation

        /// <summary>
        /// constructor for this object
        /// </summary>
        public DesktopOSDesktopSummary()
        {
            // Zero before insert, so the database identity can assign the key.
            Id = 0;
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Represents the identity column from database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Represents the SummaryDate column from database.
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Represents the DesktopGroupId column from database.
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        /// <summary>
        /// Represents the desktop group for this instance.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        /// Represents the peak concurrent instance count column from database.
        /// </summary>
        public int PeakConcurrentInstanceCount { get; set; }

        /// <summary>
        /// Represents the total usage duration column from database.
        /// </summary>
        public double TotalUsageDuration { get; set; }

        /// <summary>
        /// Represents the total launches count column from database.
        /// </summary>
        public int TotalLaunchesCount { get; set; }

        /// <summary>
        /// Represents the starting instance count column from database.
        /// </summary>
        public int StartingInstanceCount { get; set; }

        /// <summary>
        /// Represents the Granularity column from database.
        /// </summary>
        public int Granularity { get; set; }
        #endregion Public Properties
    }
}
