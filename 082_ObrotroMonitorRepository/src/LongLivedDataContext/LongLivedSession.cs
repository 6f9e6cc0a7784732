/*
 * Holds one session from the long-lived data with its time span, desktop group, type codes and
 * state. Two collections link the users and machines that belong to it.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// A session of the long-lived data (set Session).
    /// </summary>
    public class LongLivedSession
    {
        public Guid SessionKey { get; set; }

        public DateTime StartDate { get; set; }

        /// <summary>
        /// EndDate and Duration are both nullable, so a session without an end keeps both null.
        /// </summary>
        public DateTime? EndDate { get; set; }

        public Guid DesktopGroupUid { get; set; }

        public int SessionSupport { get; set; }

        public int SessionType { get; set; }

        public int State { get; set; }

        public int? Duration { get; set; }

        public virtual ICollection<SessionUser> SessionUsers { get; set; }

        public virtual ICollection<SessionMachine> SessionMachines { get; set; }
    }
}
