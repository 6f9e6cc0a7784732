/*
 * Builds application usage figures from application activity summary rows that are limited to the
 * delegated admin's scope and filtered by date window, row granularity, hour of day and desktop
 * group. The trend method adds up peak concurrent instances for each summary date, puts those
 * totals into intervals of intervalLength minutes, keeps the highest value in each interval and
 * passes the result to TrendHelper.GroupByTimeline. The summary method runs several queries over
 * the same filters and merges them into one ApplicationUsageSummary. Both methods return null when
 * _isApplicationDataEnabled is false.
 */
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Repository.V2.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Oe = System.Collections.ObjectModel;
using ApplicationInstance = Obrotro.Monitor.Model.V2.ApplicationInstance;
using Session = Obrotro.Monitor.Model.V2.Session;

namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Method to get application usage trends
        /// </summary>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">Optional End Date</param>
        /// <returns>List of History Count i.e. historyCount over time</returns>
        public IQueryable<TrendItem> GetApplicationUsageCountTrend(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter, int intervalLength)
        {
            // When application data is switched off, callers get null rather than an empty query,
            // so they must check for null.
            if (!_isApplicationDataEnabled)
            {
                return null;
            }

            // All three checks run before any database query is built; the interval count check
            // also uses the virtual site context.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);
            // The query window here includes both ends (SummaryDate <= queryEndDate), while the
            // summary method below excludes the end date.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // Only rows whose Granularity equals this value are read, so a period is not counted
            // once for each granularity that has rows for it.
            int granularity = TrendHelper.GetGranularity(intervalLength);

            // Rows are kept only when their SummaryDate hour equals hourToQuery, unless
            // hourToQuery is the ETrendDetails.AllDay value, which turns the hour filter off.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // IntervalOffset moves the interval boundaries away from whole multiples of
            // intervalLength that are counted from tick zero.
            TimeSpan IntervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            //Get instance count for every minute bucket.
            var perMinuteInstanceCount = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries).Where(applicationSummary => applicationSummary.SummaryDate <= queryEndDate).Where(applicationSummary => applicationSummary.SummaryDate >= queryStartDate).Where(applicationSummary => (applicationSummary.Granularity == granularity)).Where(applicationSummary => (applicationSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)).Where(applicationSummary => desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0).GroupBy(applicationSummary => applicationSummary.SummaryDate);

            // The inner ToList runs the grouped query in SQL, and the seconds are then cut off in
            // memory. Each time is moved down to the start of its interval by subtracting (time -
            // offset) mod interval. For example, with intervalLength 60 and offset 15 minutes,
            // 10:47 minus 15 is 10:32, the remainder is 32 minutes, and the key becomes 10:15.
            // Each interval takes the Max of its per-minute totals, not the sum, because the
            // values are concurrency peaks.
            List<TrendItem> intefaceInfoList = (from sessionSummaryTime in (from appInstanceCount in perMinuteInstanceCount
                                                                            select new
                                                                            {
                                                                                // The key is the raw SummaryDate, and Count adds up
                                                                                // peaks across all applications and desktop groups
                                                                                // that share that date.
                                                                                Minute = appInstanceCount.Key,
                                                                                Count = appInstanceCount.Sum(x => x.PeakConcurrentInstanceCount)
                                                                            }).ToList().Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), Count = x.Count }).ToList()
                                                    let dateKey = sessionSummaryTime.Minute.AddTicks(-(((sessionSummaryTime.Minute.Subtract(IntervalOffset).Ticks) % (intervalLength * 600000000L)))) //600000000L = TimeSpan.TicksPerMinute. We are storing data in minute buckets, and intervalLength is in minutes.
                                                    group new { Count = sessionSummaryTime.Count } by dateKey into g
                                                    select new TrendItem { Date = g.Key, Value = g.Max(sc => sc.Count) }).ToList();


            // Reshapes the interval items onto the requested timeline, using the task logs of the
            // ApplicationActivitySummary data management task.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, intefaceInfoList, false, this.DatabaseContext.TaskLogs, DataManagementTask.ApplicationActivitySummary, this.DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Method to get the summary of Application usage over a duration
        /// </summary>
        /// <param name="startDate">Start date</param>
        /// <param name="endDate">End date</param>
        /// <returns>History Summary</returns>
        public ApplicationUsageSummary GetApplicationUsageSummary(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter, int intervalLength)
        {
            if (!_isApplicationDataEnabled)
            {
                return null;
            }

            // Only the dates are validated here; intervalLength is not checked and is used only to
            // derive the window and granularity.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            //1440 = 24 * 60 -> total number of minutes in a day
            //60 = total number of mins in an hour
            int granularity = TrendHelper.GetGranularity(intervalLength);

            // The hour filter below applies only when granularity is at least GRANULARITY_DAY. For
            // finer granularities every hour is kept.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            //Get starting instance count. This is required as total launch count is incremented only if previous record is not present.  
            var startCounts = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                                .Where(applicationSummary => applicationSummary.SummaryDate < queryEndDate)
                                .Where(applicationSummary => applicationSummary.SummaryDate >= queryStartDate)
                                .Where(applicationSummary => (applicationSummary.Granularity == granularity))
                                .Where(applicationSummary => (applicationSummary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY))
                                .Where(applicationSummary => desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0)
                                .GroupBy(applicationSummary => applicationSummary.ApplicationId)
                                .Select(appGroup => appGroup.OrderBy(summary => summary.SummaryDate).FirstOrDefault());

            // Holds the instances that were already running at the start of the window. Launch
            // counts do not include them, so they are added to TotalApplicationInstances below.
            int startInsCount = 0;

            // The Any check avoids running Sum over an empty set, which in LINQ to Entities yields
            // a null that cannot be turned into an int. startCounts takes the earliest row per
            // ApplicationId. For example, if app A's earliest row has StartingInstanceCount 3 and
            // app B's has 2, the total is 5.
            if(startCounts.Any())
            {
                startInsCount = startCounts.Sum(a => a.StartingInstanceCount); // Sum/Max will give same Ans for this case. But since there is no need for peak value , using sum.
            }

            // Grouping by the constant 1 folds every matching row into a single group, so the
            // query yields at most one summary. If no rows match, there is no group and
            // FirstOrDefault returns null. The PeakConcurrentApplicationInstances value computed
            // here is replaced later.
            var list =  DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                                .Where(applicationSummary => applicationSummary.SummaryDate < queryEndDate)
                                .Where(applicationSummary => applicationSummary.SummaryDate >= queryStartDate)
                                .Where(applicationSummary => (applicationSummary.Granularity == granularity))
                                .Where(applicationSummary => (applicationSummary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY))
                                .Where(applicationSummary => desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0)
                                .GroupBy(applicationSummary => 1)
                                .Select(appGroup => 
                                                new ApplicationUsageSummary 
                                                {
                                                    ApplicationUsageDurationInHours = appGroup.Sum(x => x.TotalUsageDuration)/SECONDS_PER_HOUR, 
                                                    PeakConcurrentApplicationInstances = appGroup.Max(x => x.PeakConcurrentInstanceCount), 
                                                    TotalApplicationInstances = appGroup.Sum(x => x.TotalLaunchesCount) + startInsCount, // adding Sum of StartingInstanceCount
                                                    TotalApplicationLaunches = appGroup.Sum(x => x.TotalLaunchesCount)
                                                }); 
 
            
            // Counts application definitions that belong to any filtered desktop group, whether or
            // not they were used. It runs before the branch so that both returns report it.
            int appCount = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Applications)
                .Where(applicationDefinition => applicationDefinition.DesktopGroups.Select(x => x.Id).Intersect(desktopGroupFilter).Any() || desktopGroupFilter.Count == 0)
                .Count();

            // The aggregate query runs at this point.
            ApplicationUsageSummary summary = list.FirstOrDefault();
            // The peak is recomputed as the largest per-date sum across applications. For example,
            // if A has 4 and B has 3 at 10:00, and A has 5 and B has 0 at 11:00, the peak is 7,
            // while a plain Max over rows would give 5. DefaultIfEmpty(0) makes an empty set give
            // 0.
            if (summary != null)
            {
                //Here, we are summing up the cross count for all the summary dates.
                summary.PeakConcurrentApplicationInstances = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                                .Where(applicationSummary => applicationSummary.SummaryDate < queryEndDate)
                                .Where(applicationSummary => applicationSummary.SummaryDate >= queryStartDate)
                                .Where(applicationSummary => (applicationSummary.Granularity == granularity))
                                .Where(applicationSummary => (applicationSummary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY))
                                .Where(applicationSummary => desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0)
                                .GroupBy(applicationSummary => applicationSummary.SummaryDate)
                                .Select(appGroup => appGroup.Sum(x => x.PeakConcurrentInstanceCount))
                                .DefaultIfEmpty(0)
                                .Max();

                // Only application instances are limited to the delegated admin's scope; sessions
                // are narrowed only through the join on SessionKey.
                IQueryable<ApplicationInstance> appInst = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.ApplicationInstances);
                // An instance counts when it overlaps the window, meaning it started before the
                // end and either ended after the start or is still open. The desktop group comes
                // from the session's machine, so machines with no desktop group are left out
                // unless the filter is empty.
                IQueryable<Session> appSession = this.DatabaseContext.Sessions;

                //Distinct users
                int? distinctUserCount = (from appInstances in appInst
                                          join session in appSession
                                          on appInstances.SessionKey equals session.SessionKey
                                          where appInstances.StartDate < queryEndDate && (appInstances.EndDate > queryStartDate || appInstances.EndDate == null)
                                          where (session.Machine.DesktopGroupId != null && desktopGroupFilter.Contains(session.Machine.DesktopGroupId.Value)) || desktopGroupFilter.Count == 0
                                          select session.UserId.Value).Distinct().Count();
                // A count of zero is stored as null rather than 0.
                summary.DistinctUsers = (distinctUserCount > 0)?distinctUserCount: null;

                // Reports the application definition count from above, not the number of
                // applications with activity.
                summary.ApplicationUsageCount = appCount;
                return summary;
            }
            else
            {
                // With no summary rows, every usage figure is zero, DistinctUsers is not set, and
                // the application definition count is still returned.
                return new ApplicationUsageSummary 
                { 
                    ApplicationUsageCount = appCount, 
                    ApplicationUsageDurationInHours = 0,
                    PeakConcurrentApplicationInstances = 0,
                    TotalApplicationInstances = 0,
                    TotalApplicationLaunches = 0
                };
            }
        }
    }
}
