using System;

namespace Obrotro.Monitor.Model.Apm
{
    /// <summary>
    /// Status of a probe endpoint: name, SDK version and last activity time.
    /// </summary>
    public class MonitorEndPointStatus
    {
        /// <summary>
        /// Null for an endpoint that has no Id yet.
        /// </summary>
        public Nullable<int> Id { get; set; }

        /// <summary>
        /// Gets or sets the Name. Cannot be empty.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the SDK version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the LastActivity.
        /// </summary>
        public DateTime LastActivity { get; set; }
    }
}
