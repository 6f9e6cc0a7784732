using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// An application that ran in a session on one machine.
    /// </summary>
    public class SessionApplication
    {
        public long Id { get; set; }

        public Guid ApplicationUid { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? Duration { get; set; }
    }
}
