using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// The logon duration trend of a period: the averages of its logon steps and the connection duration series.
    /// </summary>
    public class LogOnDurationTrends
    {
        public IEnumerable<GroupedLogOnDurationTrendItem> Average { get; set; }

        public IEnumerable<LogOnDurationTrendItem> Data { get; set; }

        public IEnumerable<LogOnDurationTrendItem> SolidData { get; set; }

        public IEnumerable<LogOnDurationTrendItem> DashedData { get; set; }
    }
}
