using System;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The sessions of a desktop group in one minute.
    /// </summary>
    public class MinuteSessionCount
    {
        public long Id { get; set; }

        public DateTime Minute { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int UserCount { get; set; }
    }
}
