/*
 * Holds two trend series for application usage, peak concurrent instances and peak distinct users,
 * keyed by a time-based Id.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Id")]
    public class SpecificAppUsageTrendItems
    {
        public SpecificAppUsageTrendItems()
        {
            // The key comes from ServiceKeyTime.Next, as in the other usage types. Both lists
            // start null.
            this.Id = ServiceKeyTime.Next();
        }

        public DateTime Id
        {
            get;
            set;
        }

        public IList<TrendItem> PeakConcurrentApplicationInstances
        {
            get;
            set;
        }

        public IList<TrendItem> PeakDistinctUsers
        {
            get;
            set;
        }
    }
}
