using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The peak instances of an application in a desktop group in one minute.
    /// </summary>
    public class AppInstancePeak
    {
        public long Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime Minute { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int Count { get; set; }
    }
}
