using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// The logon durations of a period grouped by week day or by month.
    /// </summary>
    public class LogOnDurationTrendGrouped
    {
        public IEnumerable<GroupedLogOnDurationTrendItem> Average { get; set; }

        public IEnumerable<GroupedLogOnDurationTrendItem> Data { get; set; }

        public IEnumerable<GroupedLogOnDurationTrendItem> SolidData { get; set; }

        public IEnumerable<GroupedLogOnDurationTrendItem> DashedData { get; set; }
    }
}
