using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The application instances of a desktop group at a summary time.
    /// </summary>
    public class ApplicationInstanceCount
    {
        public long Id { get; set; }

        public DateTime Time { get; set; }

        public int SummaryLevel { get; set; }

        public int Hour { get; set; }

        public Guid DesktopGroupUid { get; set; }

        public int Connected { get; set; }
    }
}
