using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// A desktop group that publishes an application.
    /// </summary>
    public class DesktopGroupApplication
    {
        public long Id { get; set; }

        public Guid DesktopGroupUid { get; set; }
    }
}
