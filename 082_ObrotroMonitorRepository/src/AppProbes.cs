using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class AppProbes
    {
        public AppProbes()
        {
        }

        /// <summary>
        /// Probe config Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the Probe Config.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Total endpoint associated with this probe config.
        /// </summary>
        public int EndPointCount { get; set; }

        /// <summary>
        /// Last probe config modified time.
        /// </summary>
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Probe Inactive endpoints Count.
        /// </summary>
        public int? InactiveEndPointCount { get; set; }
    }
}
