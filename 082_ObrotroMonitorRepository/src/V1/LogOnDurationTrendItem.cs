namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Services.Common;

    /// <summary>
    /// Session launch duration trend data.
    /// </summary>
    [DataServiceKey("Date")]
    public class LogOnDurationTrendItem
    {
        /// <summary>
        /// Gets or sets the breakdown by step (e.g. connection start, AD Authentication, machine preparation, registration complete) (optional).
        /// </summary>
        /// <value>
        /// The breakdown.
        /// </value>
        public Collection<LogOnStepItem> Breakdown { get; set; }

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public double? Duration { get; set; }

        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        /// <value>
        /// The date.
        /// </value>
        public DateTime Date { get; set; }
    

        public double? Value { get; set; }
    }
}
