namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Data.Services.Common;
    using Obrotro.Monitor.Model.V1;

    /// <summary>
    /// Breakdown for FailuretTrend
    /// </summary>
    [DataServiceKey("Id")]
    public class DesktopGroupBreakdown
    {
        /// <summary>
        /// Gets or sets the desktop group.
        /// </summary>
        /// <value>
        /// The desktop group.
        /// </value>
        public DesktopGroupDataTransfer DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count { get; set; }

        /// <summary>
        /// Gets the id.
        /// </summary>
        public Guid Id
        {
            // Throws NullReferenceException if DesktopGroup is unset. As the data service key,
            // every breakdown needs a desktop group.
            get { return this.DesktopGroup.Id; }
        }
    }
}
