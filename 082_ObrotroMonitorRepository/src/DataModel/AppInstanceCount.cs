using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The application instances of a desktop group in one minute.
    /// </summary>
    public class AppInstanceCount
    {
        public long Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime Minute { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int Count { get; set; }
    }
}
