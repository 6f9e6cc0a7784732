using System;
using System.Data.Services.Common;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The key is read through DesktopGroup, so each breakdown needs a delivery group before it is
    /// serialized.
    /// </summary>
    [DataServiceKey("Id")]
    public class DesktopGroupBreakdown
    {
        public DesktopGroupBreakdown()
        {
            Count = 0;
        }

        /// <summary>
        /// Gets or sets delivery group
        /// </summary>
        public DesktopGroupDataTransfer DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets total number
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets the delivery group id
        /// </summary>
        public Guid Id
        {
            // Throws NullReferenceException while DesktopGroup is null.
            get { return DesktopGroup.Id; }
        }
    }
}
