/*
 * One summary row of session activity for a date and a desktop group. It holds connected,
 * disconnected and concurrent session counts and logon totals.
 */
using Obrotro.Monitor.Model.Enums;
using System;

namespace Obrotro.Monitor.Model.V2
{
    public class SessionActivitySummary : EntityBase
    {
        #region Constructors

        public SessionActivitySummary()
            : base()
        {
            this.Id = 0;
        }
        #endregion Constructors

        public long Id { get; set; }
        public DateTime SummaryDate { get; set; }
        public Guid DesktopGroupId { get; set; }
        public virtual DesktopGroup DesktopGroup { get; set; }
        public int ConnectedSessionCount { get; set; }
        public int DisconnectedSessionCount { get; set; }
        public int ConcurrentSessionCount { get; set; }
        /// <summary>
        /// An average logon is TotalLogOnDuration over TotalLogOnCount, e.g. 120 over 4 gives 30. A
        /// count of 0 gives NaN or infinity rather than an exception.
        /// </summary>
        public double TotalLogOnDuration { get; set; }
        public int TotalLogOnCount { get; set; }
        public int Granularity { get; set; }
    }
}
