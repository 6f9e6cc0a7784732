using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// A trend with its peak and average.
    /// </summary>
    public class TrendSummary
    {
        public IEnumerable<TrendItem> Data { get; set; }

        public double? TotalPeak { get; set; }

        public double Average { get; set; }
    }
}
