namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Services.Common;

    /// <summary>
    /// Session launch duration trend data
    /// </summary>
    [DataServiceKey("GroupByDate")]
    public class GroupedLogOnDurationTrendItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupedLogOnDurationTrendItem"/> class.
        /// </summary>
        public GroupedLogOnDurationTrendItem()
        {
            // Starts empty, not null, so callers can add steps directly. A setter can still
            // replace it with null.
            Breakdown = new Collection<LogOnStepItem>();
        }

        /// <summary>
        /// Breakdown by step (e.g. connection start, AD Authentication, machine preparation, registration complete) (optional)
        /// </summary>
        /// <value>
        /// The breakdown.
        /// </value>
        public Collection<LogOnStepItem> Breakdown { get; set; }

        /// <summary>
        /// Trend item value (e.g. the percentage of machine utilization)
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public double? Value { get; set; }

        /// <summary>
        /// GroupBy date, might be year month day hour or 5 min
        /// </summary>
        /// <value>
        /// The GroupBy date.
        /// </value>
        public int GroupByDate { get; set; }
    

        public DateTime StartDate { get; set; }

        public DayOfWeek StartDayOfWeek { get; set; }

        public int StartMonth { get; set; }

        public int Count { get; set; }

        public double? AverageConnectionDuration { get; set; }

        public double? AverageLogOnDuration { get; set; }

        public double? AverageBrokeringDuration { get; set; }

        public double? AverageMachineCreationDuration { get; set; }

        public double? AverageMachineStartDuration { get; set; }

        public double? AverageDesktopVirtualizationDuration { get; set; }

        public double? AverageDesktopStartDuration { get; set; }

        public double? AverageDirectoryServicesDuration { get; set; }

        public double? AverageProfileLoadDuration { get; set; }

        public double? AverageGPOsDuration { get; set; }

        public double? AverageLogonScriptsDuration { get; set; }

        public double? AverageMaintenanceModeDuration { get; set; }

        public double? AverageStartDuration { get; set; }

        public double? AverageSessionReconnectionDuration { get; set; }

        public double? AverageCasUserAssignmentDuration { get; set; }

        public double? SolidAverageConnectionDuration { get; set; }

        public double? DashedAverageConnectionDuration { get; set; }
    }
}
