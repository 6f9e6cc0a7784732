using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A probe configuration that targets desktops; ProbeConfig is the application variant.
    /// </summary>
    [DataServiceKey("ConfigId")]
    public class ProbeDesktopConfig
    {
        public ProbeDesktopConfig()
        {
        }

        /// <summary>
        /// Gets or sets config Id.
        /// </summary>
        public int ConfigId { get; set; }

        /// <summary>
        /// Gets or sets name.
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// Gets or sets Probe Config Endpoints.
        /// </summary>
        public IList<ProbeConfigEndpoint> ProbeEndpoints { get; set; }

        /// <summary>
        /// Gets or sets Probe Config Desktops.
        /// </summary>
        public IList<ProbeConfigDesktop> ProbeDesktops { get; set; }

        /// <summary>
        /// Gets or sets email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets Scheduled Time.
        /// </summary>
        public DateTime ScheduledTime { get; set; }
    }
}
