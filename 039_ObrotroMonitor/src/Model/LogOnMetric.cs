using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class LogOnMetric - Represents the LogonMetric type
    /// </summary>
    [TableInfo(Name = "LogonMetrics")]
    public class LogOnMetric
    {
        #region Instantiation

        /// <summary>
        /// Initializes a new instance of the LognMetric class.
        /// </summary>
        public LogOnMetric()
        {
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Gets or sets LogOnMetric Id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets session key.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Gets or sets User Init Start date.
        /// </summary>
        public Nullable<DateTime> UserInitStartDate { get; set; }

        /// <summary>
        /// Gets or sets User Init End date.
        /// </summary>
        public Nullable<DateTime> UserInitEndDate { get; set; }

        /// <summary>
        /// Gets or sets LogonMetric Session.
        /// </summary>
        public virtual Session Session { get; set; }

        #endregion Public Properties
    }
}
