using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The logons of a session: their period, summed duration and count.
    /// </summary>
    public class LogOn
    {
        public long Id { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime? EndDateTime { get; set; }

        public virtual Session Session { get; set; }

        public int? Duration { get; set; }

        public int LogOns { get; set; }
    }
}
