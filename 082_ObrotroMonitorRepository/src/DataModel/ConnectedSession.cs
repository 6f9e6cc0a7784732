using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A connected session (set Session): its state and its phases' durations, with its session, desktop and desktop group.
    /// </summary>
    public class ConnectedSession
    {
        public Guid Id { get; set; }

        public Guid SessionKey { get; set; }

        public DateTime StartDate { get; set; }

        public TimeSpan? EstablishmentDuration { get; set; }

        public TimeSpan? LogOffDuration { get; set; }

        public TimeSpan? CurrentStateDuration { get; set; }

        public int CurrentState { get; set; }

        public int? SessionAutoReconnect { get; set; }

        public string ClientIpAddress { get; set; }

        public string ConnectionType { get; set; }

        public virtual Session Session { get; set; }

        public virtual Desktop Desktop { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual ICollection<SessionStateTransition> SessionStateTransition { get; set; }
    }
}
