using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A probe configuration that targets applications, keyed by ConfigId.
    /// </summary>
    [DataServiceKey("ConfigId")]
    public class ProbeConfig
    {
        public ProbeConfig()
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
        /// Gets or sets Probe Config Applications.
        /// </summary>
        public IList<ProbeConfigApp> ProbeApplications { get; set; }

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
