using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The connected, disconnected and concurrent session counts of a desktop group and session support at a summary time.
    /// </summary>
    public class SessionCount
    {
        public long Id { get; set; }

        public DateTime Time { get; set; }

        public int SummaryLevel { get; set; }

        public int Hour { get; set; }

        public Guid DesktopGroupUid { get; set; }

        public int SessionSupport { get; set; }

        public int Connected { get; set; }

        public int Disconnected { get; set; }

        public int Concurrent { get; set; }
    }
}
