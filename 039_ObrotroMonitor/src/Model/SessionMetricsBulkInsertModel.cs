using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class represent Session Metrics.
    /// </summary>
    [TableInfo(Name = "SessionMetrics")]
    public class SessionMetricsBulkInsertModel: EntityBase
    {
        /// <summary>
        /// Initializes a new instance of the SessionMetricsBulkInsertModel class.
        /// This class is a ghost for SessionMetrics class model for bulk inserts
        /// </summary>
        public SessionMetricsBulkInsertModel()
        {
            // Zero before insert, so the database identity column can assign the key.
            this.Id = 0;
        }

        /// <summary>
        /// Gets or sets Session Metrics Id.
        /// </summary>
        public Int64 Id { get; set; }

        /// <summary>
        /// Gets or sets Session Metrics Collected Date.
        /// </summary>
        public DateTime CollectedDate { get; set; }

        /// <summary>
        /// Gets or sets Session Metrics IcaRttMS.
        /// </summary>
        public int IcaRttMS { get; set; }

        /// <summary>
        /// Gets or sets session Id.
        /// </summary>
        public Guid SessionId { get; set; }
    }
}
