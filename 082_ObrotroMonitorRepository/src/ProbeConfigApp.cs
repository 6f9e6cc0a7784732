/*
 * One application in a probe configuration, keyed by its Guid AppId, with its name.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("AppId")]
    public class ProbeConfigApp
    {
        public ProbeConfigApp()
        {
        }

        public Guid AppId { get; set; }

        public string Name { get; set; }
    }
}
