using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The concurrent and non-concurrent user profiles of a desktop group at a summary time.
    /// </summary>
    public class UserProfileCount
    {
        public long Id { get; set; }

        public DateTime Time { get; set; }

        public Guid DesktopGroupUid { get; set; }

        public int Concurrent { get; set; }

        public int NonConcurrent { get; set; }
    }
}
