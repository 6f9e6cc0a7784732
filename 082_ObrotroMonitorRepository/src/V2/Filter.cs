using System;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// The period that the dashboard queries of the session repository read.
    /// </summary>
    public class Filter
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }
    }
}
