namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;

    /// <summary>
    /// Logon duration breakdown
    /// </summary>
    [DataServiceKey("BreakdownType")]
    public class LogOnBreakdown
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogOnBreakdown"/> class.
        /// </summary>
        public LogOnBreakdown()
        {
            // BreakdownType is the data service key. Its default of zero is therefore also a key
            // value.
            this.BreakdownType = 0;
        }

        /// <summary>
        /// Gets or sets the session launch steps.
        /// </summary>
        /// <value>The session launch steps.</value>
        public IList<LogOnStepItem> LogOnStepItems { get; set; }

        /// <summary>
        /// Gets or sets the BreakdownType.
        /// </summary>
        /// <value>
        /// The BreakdownType.
        /// </value>
        public int BreakdownType { get; set; }

        /// <summary>
        /// Gets or sets the Date.
        /// </summary>
        /// <value>
        /// The Date.
        /// </value>
        public DateTime? LogOnDate { get; set; }
    }
}
