using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// An application of the long-lived data (set Application).
    /// </summary>
    public class LongLivedApplication
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string AdminFolder { get; set; }

        public virtual ICollection<DesktopGroupApplication> DesktopGroupApplications { get; set; }
    }
}
