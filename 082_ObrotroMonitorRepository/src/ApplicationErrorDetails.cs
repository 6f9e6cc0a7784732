/*
 * Holds one application error report: published application, process, version, description, user,
 * machine and timestamp, keyed by the long Id.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("Id")]
    public class ApplicationErrorDetails
    {
        public ApplicationErrorDetails()
        {
        }

        public string PublishedApplicationName { get; set; }

        public string ProcessName { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public string UserName { get; set; }

        public DateTime Timestamp { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// This is the key named in the DataServiceKey attribute on the class.
        /// </summary>
        public long Id { get; set; }
    }
}
