using System;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// One event-log record as the provider reports it.
    /// </summary>
    public class ObrotroEventLogEntry
    {
        public long EventID { get; set; }
        public string Message { get; set; }
        public DateTime? Created { get; set; }
        public string Level { get; set; }
    }
}
