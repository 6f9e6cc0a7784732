using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.Apm
{
    /// <summary>
    /// A scheduled desktop probe with target desktops and the endpoints that run it.
    /// </summary>
    public class MonitorDesktopProbeConfiguration
    {
        /// <summary>
        /// Gets or sets the Id.
        /// </summary>
        public Nullable<int> Id { get; set; }

        /// <summary>
        /// Gets or sets the Name. Cannot be empty.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the EmailAddress. Can be empty.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the ExecutionTime.
        /// </summary>
        public DateTime ExecutionTime { get; set; }

        /// <summary>
        /// Gets or sets the Desktops collection. Required.
        /// </summary>
        public ICollection<DesktopProbe> Desktops { get; set; }

        /// <summary>
        /// Gets or sets the EndPoints collection. Required.
        /// </summary>
        public ICollection<int> EndPointIds { get; set; }
    }
}
