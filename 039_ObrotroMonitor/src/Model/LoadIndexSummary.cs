namespace Obrotro.Monitor.Model
{
    using System;

    /// <summary>
    /// an instance of this class holds the load indicator summary of a machine for a day
    /// </summary>
    public class LoadIndexSummary : EntityBase
    {
        /// <summary>
        /// One row per machine per day, and it holds sums rather than averages.
        /// </summary>
        public LoadIndexSummary()
        {
            // Zero marks the row as new; a stored row carries its database key here instead.
            this.Id = 0;
        }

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
        public int SumCount { get; set; }

        /// <summary>
        /// Gets or sets the load index summary object.
        /// </summary>
        public int SumLoadIndex { get; set; }

        /// <summary>
        /// Gets or sets the load cpu index summary object.
        /// </summary>
        public int SumCpu { get; set; }

        /// <summary>
        /// Gets or sets the load network index summary object.
        /// </summary>
        public int SumNetwork { get; set; }

        /// <summary>
        /// Gets or sets the load disk index summary object.
        /// </summary>
        public int SumDisk { get; set; }

        /// <summary>
        /// Gets or sets the memory index summary object.
        /// </summary>
        public int SumMemory { get; set; }

        /// <summary>
        /// Gets or sets the load Session Count summary object.
        /// </summary>
        public int SumSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the average granularity of this summary.
        /// </summary>
        public int Granularity { get; set; }
    }
}
