using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// Another cloud job of a session.
    /// </summary>
    public class OtherCloudJob
    {
        public long Id { get; set; }

        public int Priority { get; set; }

        public string DisplayName { get; set; }

        public string Status { get; set; }

        public string ActivityKind { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }
}
