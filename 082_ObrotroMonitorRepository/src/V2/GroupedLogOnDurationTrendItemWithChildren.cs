using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// The average logon durations of a period grouped by day of week, by month and by year.
    /// </summary>
    public class GroupedLogOnDurationTrendItemWithChildren
    {
        public IEnumerable<GroupedLogOnDurationTrendItem> DayOfWeek { get; set; }

        public IEnumerable<GroupedLogOnDurationTrendItem> Month { get; set; }

        public IEnumerable<GroupedLogOnDurationTrendItem> Year { get; set; }
    }
}
