using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// A metric of one session, measured at Timestamp.
    /// </summary>
    public abstract class SemsMetricEventArgs : EventArgs
    {
        public uint SessionId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
