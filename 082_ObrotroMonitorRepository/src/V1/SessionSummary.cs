using Obrotro.Monitor.Model.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// Type to hold session summary
    /// </summary>
    [DataServiceKey("Id")]
    public class SessionSummary
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SessionSummary"/> class.
        /// </summary>
        public SessionSummary()
        {
            // Only the session average is set here; the other numeric properties already start at
            // zero as value-type defaults, and DesktopGroup starts null. Id reads DesktopGroup.Id,
            // so a summary must have its desktop group assigned before it is keyed or serialized
            // by the data service, or reading Id throws a NullReferenceException. Summaries for
            // the same desktop group share one key.
            AverageSessionCount = 0;
        }

        /// <summary>
        /// Gets or sets the desktop group of this summary
        /// </summary>
        /// <value>
        /// The desktop group
        /// </value>
        public DesktopGroupDataTransfer DesktopGroup { get; set; }

        /// <summary>
        /// Gets or sets the average session count.
        /// </summary>
        /// <value>
        /// The average session count.
        /// </value>
        public double AverageSessionCount { get; set; }

        /// <summary>
        /// Gets or sets the average user count.
        /// </summary>
        /// <value>
        /// The average user count.
        /// </value>
        public double AverageUserCount { get; set; }

        /// <summary>
        /// Gets or sets the peak user count.
        /// </summary>
        /// <value>
        /// The peak user count.
        /// </value>
        public int PeakUserCount { get; set; }

        /// <summary>
        /// Gets or sets the unique user count.
        /// </summary>
        /// <value>
        /// The unique user count.
        /// </value>
        public int UniqueUserCount { get; set; }

        /// <summary>
        /// Gets or sets the average hours per day.
        /// </summary>
        /// <value>
        /// The average hours per day.
        /// </value>
        public double AverageHoursPerDay { get; set; }

        /// <summary>
        /// Gets the identifier.
        /// DataService key.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public Guid Id { get { return DesktopGroup.Id; } }
    

        public bool IsActiveUser { get; set; }
    }
}
