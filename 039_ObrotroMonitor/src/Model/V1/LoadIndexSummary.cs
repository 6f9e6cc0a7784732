namespace Obrotro.Monitor.Model.V1
{
    using System;

    /// <summary>
    /// an instance of this class holds the load indicator summary of a machine for a day
    /// </summary>
    public class LoadIndexSummary : EntityBase
    {
        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the datetime the load index was collected.
        /// Currently truncated to the nearest day.
        /// e.g. 
        /// 08-02-2002
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets the MachineId of the summary
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets the machine object that is associated with the load index summary object.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets the load index summary object.
        /// </summary>
        public int AverageLoadIndex { get; set; }

        /// <summary>
        /// Gets or sets the load cpu index summary object.
        /// </summary>
        public int AverageCpu { get; set; }

        /// <summary>
        /// Gets or sets the load network index summary object.
        /// </summary>
        public int AverageNetwork { get; set; }

        /// <summary>
        /// Gets or sets the load disk index summary object.
        /// </summary>
        public int AverageDisk { get; set; }

        /// <summary>
        /// Gets or sets the memory index summary object.
        /// </summary>
        public int AverageMemory { get; set; }

        /// <summary>
        /// Gets or sets the load Session Count summary object.
        /// </summary>
        public int AverageSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the average granularity of this summary.
        /// </summary>
        public int Granularity { get; set; }
    }
}
