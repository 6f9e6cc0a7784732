using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The connected, disconnected and concurrent sessions of a desktop group and session support in one minute.
    /// </summary>
    public class SessionCount
    {
        public long Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime Minute { get; set; }

        public DateTime Date { get; set; }

        public int SessionSupportCode { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int ConnectedSessionCount { get; set; }

        public int DisconnectedSessionCount { get; set; }

        public int ConcurrentSessionCount { get; set; }
    }
}
