using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Keyed by date, so two items with the same interval date in one trend collide on the key.
    /// </summary>
    [DataServiceKey("Date")]
    public class TrendItem
    {
        public TrendItem()
        {
            // A null value marks an interval with no data, as distinct from zero failures.
            Value = null;
        }

        public TrendItem(DateTime date, int value)
        {
            Date = date;
            Value = value;
        }

        /// <summary>
        /// Gets or sets the trend date.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the trend value.
        /// </summary>
        public double? Value { get; set; }
    }
}
