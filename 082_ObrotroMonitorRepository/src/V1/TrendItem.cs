using System;
using Obrotro.Monitor.Repository.V1.Mappings;

namespace Obrotro.Monitor.Repository.V1
{
    using System.Data.Services.Common;

    /// <summary>
    /// The trend item class
    /// </summary>
    [DataServiceKey("Date")]
    public class TrendItem
    {
        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        /// <value>
        /// The date.
        /// </value>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public double? Value { get; set; }
    }
}
