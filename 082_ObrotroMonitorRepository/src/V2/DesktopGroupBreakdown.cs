/*
 * Holds a count for one desktop group, together with platform, controller, name and session total
 * fields, and is keyed by the wrapped group's Id.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Id")]
    public class DesktopGroupBreakdown
    {
        public DesktopGroupBreakdown()
        {
            this.Count = 0;
        }

        public DesktopGroupDataTransfer DesktopGroup
        {
            get;
            set;
        }

        public int Count
        {
            get;
            set;
        }

        /// <summary>
        /// Id is read from DesktopGroup, so DesktopGroup must be set before the key is read.
        /// </summary>
        public Guid Id
        {
            get { return DesktopGroup.Id; }
        }
    

        public string Platform { get; set; }

        public string Controller { get; set; }

        public string Name { get; set; }

        public int TotalSessions { get; set; }

        public string DesktopGroupName { get; set; }
    }
}
