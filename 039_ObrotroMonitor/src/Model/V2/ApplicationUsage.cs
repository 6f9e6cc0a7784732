using System;

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// One start of an application (the later read side's application usage rows).
    /// </summary>
    public class ApplicationUsage
    {
        public long Id { get; set; }

        public Guid ApplicationId { get; set; }

        public DateTime? ApplicationStartDate { get; set; }
    }
}
