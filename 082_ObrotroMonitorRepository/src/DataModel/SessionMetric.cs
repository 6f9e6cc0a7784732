using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A metric recorded for a session.
    /// </summary>
    public class SessionMetric
    {
        public long Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public Guid SessionId { get; set; }
    }
}
