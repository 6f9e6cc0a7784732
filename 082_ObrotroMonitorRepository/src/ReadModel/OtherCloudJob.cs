/*
 * Holds one other cloud job linked to a session, with its id, name, priority, status, activity
 * kind and optional start and end dates.
 */
using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Another cloud job of a session.
    /// </summary>
    public class OtherCloudJob
    {
        public long JobId { get; set; }

        public string Name { get; set; }

        public int Priority { get; set; }

        public string Status { get; set; }

        public string ActivityKind { get; set; }

        public DateTime? JobStartDate { get; set; }

        public DateTime? JobEndDate { get; set; }
    }
}
