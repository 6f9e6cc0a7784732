using System;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// A user of a desktop group in one minute, with the group's count of distinct users.
    /// </summary>
    public class UniqueUserCount
    {
        public long Id { get; set; }

        public DateTime Minute { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public long UserId { get; set; }

        public int UserCount { get; set; }
    }
}
