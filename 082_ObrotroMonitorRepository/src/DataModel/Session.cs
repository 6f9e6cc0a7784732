using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A session of the read model, with its desktop group, logon, user, controller and error.
    /// </summary>
    public class Session
    {
        public long Id { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual LogOn LogOn { get; set; }

        public long? UserId { get; set; }

        public virtual User User { get; set; }

        public virtual Controller Controller { get; set; }

        public virtual MachineSnapshot MachineSnapshot { get; set; }

        public int? ErrorId { get; set; }
    }
}
