/*
 * Aggregates application usage for one summary date, one application and one desktop group. It
 * stores the peak concurrent instance count, total usage duration as a double, total launches and
 * the starting instance count. Granularity is a plain int with no validation, and creation and
 * modification times come from EntityBase.
 */
using System;

namespace Obrotro.Monitor.Model
{
    public class ApplicationInstanceSummary : EntityBase
    {
        #region Instantiation

        /// <summary>
        /// constructor for this object.
        /// </summary>
        public ApplicationInstanceSummary()
        {
            Id = 0;
        }

        #endregion Instantiation

        #region Public Properties

        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public Guid ApplicationId { get; set; }

        public virtual Application Application { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int PeakConcurrentInstanceCount { get; set; }

        public double TotalUsageDuration { get; set; }

        public int TotalLaunchesCount { get; set; }

        public int StartingInstanceCount { get; set; }

        public int Granularity { get; set; }

        #endregion Public Properties
    }
}
