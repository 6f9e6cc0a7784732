namespace Obrotro.Monitor.Repository.V1
{
    using System.Data.Services.Common;

    /// <summary>
    /// Log on step item.
    /// </summary>
    [DataServiceKey("LogOnStep")]
    public class LogOnStepItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogOnStepItem"/> class.
        /// </summary>
        public LogOnStepItem()
        {
            // Zero is the default key. Steps need distinct values within a breakdown.
            this.LogOnStep = 0;
        }

        /// <summary>
        /// Gets or sets the LogOnStep
        /// </summary>
        /// <value>The LogOnStep.</value>
        public int LogOnStep { get; set; }

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public double? Duration { get; set; }
    }
}
