namespace Obrotro.Monitor.Model
{
    using System;

    /// <summary>
    /// an instance of this class holds the performance summary of a server OS machine
    /// for each desktop associated with the machine
    /// </summary>
    public class ServerOSDesktopSummary : EntityBase
    {
        /// <summary>
        /// Starts at zero so the row is treated as not yet stored until the database assigns its
        /// key.
        /// </summary>
        public ServerOSDesktopSummary()
        {
            // Zero marks the row as new; a stored summary carries its database key here instead.
            this.Id = 0;
        }

        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the datetime the performance.
        /// Currently is truncated to the nearest day.
        /// e.g. 
        /// 08-02-2002
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets the MachineId of the machine's summary
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets the machine object that is associated with the activity summary object.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets the DesktopGroupId of DesktopGroup's summary
        /// </summary>
        public Guid DesktopGroupId { get; set; }
        
        /// <summary>
        /// Gets or sets the DesktopGroup object that is associated with the activity summary object.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of unique user sessions per desktop within a day.
        /// </summary>
        public int PeakConcurrentInstanceCount { get; set; }

        /// <summary>
        /// Gets or sets the total length of time, in seconds, that instances have spend running on the machine.
        /// </summary>
        public double TotalUsageDuration { get; set; }

        /// <summary>
        /// Gets or sets the total number of attempts to launch an instance of this desktop.
        /// </summary>
        public int TotalLaunchesCount { get; set; }

        /// <summary>
        /// Gets or sets the total number of new instances that were spun up by the orchestrator.
        /// </summary>
        public int StartingInstanceCount { get; set; }

        /// <summary>
        /// Gets or sets the average granularity of this summary.
        /// </summary>
        public int Granularity { get; set; }
    }
}
