using System;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// The number of applications that share one application id in a period.
    /// </summary>
    public class PopularApplications
    {
        public Guid ApplicationId { get; set; }

        public int Count { get; set; }
    }
}
