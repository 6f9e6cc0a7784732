/*
 * Holds one usage summary for an application within one delivery group, keyed by a summary date
 * with a granularity; it only carries values and has no logic.
 */
#region

using System;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    public class ApplicationInstanceSummary : EntityBase
    {
        public ApplicationInstanceSummary()
        {
            // Id starts at zero here, and no code in this class assigns it another value.
            Id = 0;
        }

        /// <summary>
        ///     Unique identifier 
        /// </summary>
        public Int64 Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public Guid ApplicationId { get; set; }

        public virtual Application Application { get; set; }

        /// <summary>
        /// Non-nullable, so every summary names exactly one delivery group, just as ApplicationId
        /// names one application.
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public Int32 PeakConcurrentInstanceCount { get; set; }

        public Double TotalUsageDuration { get; set; }

        public Int32 TotalLaunchesCount { get; set; }

        public Int32 StartingInstanceCount { get; set; }

        public Int32 Granularity { get; set; }
    }
}
