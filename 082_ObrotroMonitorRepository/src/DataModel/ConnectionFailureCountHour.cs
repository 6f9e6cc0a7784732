using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The connection or logon failures of a desktop group in one hour, per session support.
    /// </summary>
    public class ConnectionFailureCountHour
    {
        public long Id { get; set; }

        public DateTime Hour { get; set; }

        public Holder HasError { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual ICollection<ConnectionFailureCountHourBySessionSupport> ConnectionFailureCountBySessionSupport { get; set; }
    }
}
