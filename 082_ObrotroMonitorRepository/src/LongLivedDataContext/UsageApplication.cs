using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The instances and launches of an application in a session at a summary time.
    /// </summary>
    public class UsageApplication
    {
        public long Id { get; set; }

        public DateTime Time { get; set; }

        public int SummaryLevel { get; set; }

        public int Hour { get; set; }

        public Guid DesktopGroupUid { get; set; }

        public Guid ApplicationUid { get; set; }

        public Guid SessionKey { get; set; }

        public int ApplicationInstances { get; set; }

        public int Launches { get; set; }

        public virtual LongLivedSession Session { get; set; }
    }
}
