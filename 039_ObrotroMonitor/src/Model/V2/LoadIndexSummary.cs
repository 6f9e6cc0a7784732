#region

using System;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     This class encapsulates summary load information of a machine
    /// </summary>
    public class LoadIndexSummary : EntityBase
    {
        /// <summary>
        /// Sums of load samples over one period. Dividing a sum by SumCount gives the mean. For
        /// example, SumCpu 300 with SumCount 4 means an average CPU of 75.
        /// </summary>
        public LoadIndexSummary()
        {
            // 0 until the identity value is assigned.
            Id = 0;
        }

        /// <summary>
        ///     Unique Id.
        /// </summary>
        public Int64 Id { get; set; }

        /// <summary>
        ///     The start date and time this summary was prepared
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        ///     The ID of the machine associated with this set of load index statistics
        /// </summary>
        public Guid MachineId { get; set; }

        /// <value>The machine.</value>
        public virtual Machine Machine { get; set; }

        /// <summary>
        ///     Count of the load indexes that make up this summary.
        /// </summary>
        public Int32 SumCount { get; set; }

        /// <summary>
        ///     Effective load index of machine.
        /// </summary>
        public Int32 SumLoadIndex { get; set; }

        /// <summary>
        ///     CPU load percentage
        /// </summary>
        public Int32 SumCpu { get; set; }

        /// <summary>
        ///     Network load percentage
        /// </summary>
        public Int32 SumNetwork { get; set; }

        /// <summary>
        ///     Disk load percentage
        /// </summary>
        public Int32 SumDisk { get; set; }

        /// <summary>
        ///     Memory load percentage
        /// </summary>
        public Int32 SumMemory { get; set; }

        /// <summary>
        ///     Session count of machine.
        /// </summary>
        public Int32 SumSessionCount { get; set; }

        /// <summary>
        ///     The summary metric granularity
        /// </summary>
        public Int32 Granularity { get; set; }
    }
}
