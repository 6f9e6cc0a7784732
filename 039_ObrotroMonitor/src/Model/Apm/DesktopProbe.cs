using System;

namespace Obrotro.Monitor.Model.Apm
{
    /// <summary>
    /// One desktop to probe, identified by group UUID, broker id and name.
    /// </summary>
    public class DesktopProbe
    {
        /// <summary>
        /// Gets or sets the DesktopGroupUuid.
        /// </summary>
        public Guid DesktopGroupUuid { get; set; }

        /// <summary>
        /// Gets or sets the DesktopBrokerId.
        /// </summary>
        public string DesktopBrokerId { get; set; }

        /// <summary>
        /// Gets or sets the DesktopName.
        /// </summary>
        public string DesktopName { get; set; }
    }
}
