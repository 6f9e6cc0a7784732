namespace Obrotro.Monitor.Repository.V1
{
    using System.Data.Services.Common;

    /// <summary>
    /// A grouped trend item
    /// </summary>
    [DataServiceKey("GroupByDate")]
    public class GroupedTrendItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupedTrendItem"/> class.
        /// </summary>
        public GroupedTrendItem()
        {
            // Null means no value for the period, which is different from zero.
            this.Value = null;
        }

        /// <summary>
        /// Trend item value (e.g. the percentage of machine utilization)
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public double? Value { get; set; }

        /// <summary>
        /// GroupBy date, might be year month day hour, 5 min
        /// </summary>
        /// <value>
        /// The GroupBy date.
        /// </value>
        public int GroupByDate { get; set; }
    }
}
