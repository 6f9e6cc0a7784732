/*
 * Holds one application fault report with the same fields as ApplicationErrorDetails in a
 * different order, keyed by the long Id.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class ApplicationFaultDetails
    {
        public ApplicationFaultDetails()
        {
        }

        public string PublishedApplicationName { get; set; }

        public string ProcessName { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }

        public DateTime Timestamp { get; set; }

        public string UserName { get; set; }

        public string MachineName { get; set; }

        public long Id { get; set; }
    }
}
