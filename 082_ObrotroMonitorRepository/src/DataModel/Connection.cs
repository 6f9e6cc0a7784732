using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A connection of the read model: its period, user, desktop group, failure and count.
    /// </summary>
    public class Connection
    {
        public long Id { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public long? UserId { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public long? FailureLogId { get; set; }

        public virtual FailureLog FailureLog { get; set; }

        public int Count { get; set; }
    }
}
