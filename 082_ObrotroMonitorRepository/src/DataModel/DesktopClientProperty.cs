using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The client of a user's desktop session in a desktop group, from its start.
    /// </summary>
    public class DesktopClientProperty
    {
        public long Id { get; set; }

        public long DesktopUserId { get; set; }

        public Guid DesktopGroupId { get; set; }

        public DateTime StartDate { get; set; }
    }
}
