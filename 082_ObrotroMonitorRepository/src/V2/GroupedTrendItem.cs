/*
 * Holds a nullable value for one int grouping key, keyed by GroupByDate. Value starts as null
 * until it is set.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("GroupByDate")]
    public class GroupedTrendItem
    {
        public GroupedTrendItem()
        {
            this.Value = null;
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
