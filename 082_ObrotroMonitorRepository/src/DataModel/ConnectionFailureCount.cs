using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The connection or logon failures of one failure code in a desktop group in one minute, per session support.
    /// </summary>
    public class ConnectionFailureCount
    {
        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public Holder HasError { get; set; }

        public int FailureCodeId { get; set; }

        public Guid DesktopGroupId { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual ICollection<ConnectionFailureCountBySessionSupport> ConnectionFailureCountBySessionSupport { get; set; }
    }
}
