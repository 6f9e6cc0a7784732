namespace Obrotro.Monitor.Model.V1
{
    using System;

    /// <summary>
    /// an instance of this class holds the activity summary by desktop group
    /// an instance is created for a desktop group 
    /// </summary>
    public class SessionActivitySummary : EntityBase
    {
        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the datetime the machine activity was collected.
        /// Truncated to the nearest hour.
        /// e.g. 
        /// 08-02-2002 10:00:00
        /// 08-02-2002 11:00:00
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets the DesktopGroupId of the activity summary
        /// </summary>
        public Guid DesktopGroupId { get; set; }

        /// <summary>
        /// Gets or sets the Desktop Group object that is associated with the activity summary object.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets the number of connected sessions in the desktop group object.
        /// </summary>
        public int ConnectedSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the number of disconnected sessions in the desktop group object.
        /// </summary>
        public int DisconnectedSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the number of concurrent sessions in the desktop group object.
        /// </summary>
        public int ConcurrentSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the logon duration (in seconds) in the desktop group object.
        /// </summary>
        public double TotalLogOnDuration { get; set; }

        /// <summary>
        /// Gets or sets the total number of logon attempted in the desktop group object.
        /// </summary>
        public int TotalLogOnCount { get; set; }

        /// <summary>
        /// Gets or sets the average granularity of this summary.
        /// </summary>
        public int Granularity { get; set; }
    }
}
