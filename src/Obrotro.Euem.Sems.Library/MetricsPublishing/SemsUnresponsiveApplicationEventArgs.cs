/*
 * Describes an unresponsive window: its title and cookie, the reported state, and the process
 * paths listed with it.
 */
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsUnresponsiveApplicationEventArgs : SemsMetricEventArgs
    {
        public IEnumerable<string> ProcessPaths { get; set; }

        public UnresponsiveApplicationState State { get; set; }

        public ulong WindowCookie { get; set; }

        public string WindowTitle { get; set; }
    }
}
