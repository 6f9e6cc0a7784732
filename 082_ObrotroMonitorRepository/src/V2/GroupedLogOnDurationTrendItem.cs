/*
 * Holds a logon duration value for one int grouping key, keyed by GroupByDate, with a breakdown by
 * logon step.
 */
using System.Data.Services.Common;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("GroupByDate")]
    public class GroupedLogOnDurationTrendItem
    {

        public GroupedLogOnDurationTrendItem()
        {
            // Breakdown starts as an empty collection, so callers can add steps without checking
            // for null.
            this.Breakdown = new Collection<LogOnStepItem>();
        }

        public Collection<LogOnStepItem> Breakdown
        {
            get;
            set;
        }
      
        public double? Value
        {
            get;
            set;
        }

        public int GroupByDate
        {
            get;
            set;
        }
    }
}
