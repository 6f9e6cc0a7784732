/*
 * Builds log-on count trends: a series of per-interval log-on totals taken from session activity
 * summaries. The "latest" variant finds the newest date for which log-on aggregation has run, then
 * calls GetLogOnCountTrend for a window that ends there. GetLogOnCountTrend validates its inputs
 * and uses TrendHelper to work out the query bounds, granularity, hour filter and bucket offset.
 * It then reads the matching summary rows, groups them into intervals in memory and hands the
 * totals to TrendHelper.GroupByTimeline.
 */
namespace Obrotro.Monitor.Repository.V2
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Repository.V2.Helpers;
    using Obrotro.Monitor.Repository.VShared;
    using Obrotro.Monitor.Model.V2;
    
    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<TrendItem> GetLogOnCountTrendLatest(int intervalLength, int numberOfIntervals)
        {
            DateTime latestDateWithData = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, Model.Enums.DataManagementTask.LogOnAggregation, this.DatabaseContext.VirtualSiteContext);

            TimeSpan intervalToSubtract;

            // A DateTime.MinValue result is treated as having no data; subtracting any positive
            // span from it would throw ArgumentOutOfRangeException.
            if (latestDateWithData > DateTime.MinValue)
            {
                // Goes back one interval fewer than requested, because the end date itself is the
                // last interval; e.g. 60-minute intervals with 24 intervals subtracts 1380 minutes
                // (23 hours).
                intervalToSubtract = TimeSpan.FromMinutes(numberOfIntervals > 0 ? (intervalLength * (numberOfIntervals - 1)) : 0);
            }
            else
            {
                intervalToSubtract = TimeSpan.FromMinutes(0);
            }

            return this.GetLogOnCountTrend(latestDateWithData - intervalToSubtract, latestDateWithData, intervalLength);
        }

        public IQueryable<TrendItem> GetLogOnCountTrend(
            DateTime startDate, 
            DateTime? endDate, 
            int intervalLength, 
            Collection<Guid> desktopGroups)
        {
            // The validation runs first, so invalid dates, lengths or interval counts throw before
            // any database work.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            ValidationHelper.ValidateIntervalLength(intervalLength);

            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);

            // Calculate the start and end dates for the database query
            // We convert the bucketized start and end date to the original start and end dates if the calculated dates fall outside
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            int granularity = TrendHelper.GetGranularity(intervalLength);

            // Calculate the hour if the intervals are less than an hour. 
            // Otherwise, we condition use the where clause when filtering for the hour.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // Each row's key is its minute minus the remainder of (minute − offset) modulo the
            // interval length. For example, 10:22 with a 5-minute offset and 15-minute intervals
            // gives 10:17, which is 617 minutes into the day; 617 mod 15 = 2, so the key is 10:20.
            TimeSpan offset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Rows are kept when SummaryDate falls in [queryStartDate, queryEndDate), the log-on
            // count is positive and the granularity matches. The hour must match unless
            // hourToQuery is AllDay. An empty desktopGroups collection keeps every desktop group.
            // The rows are then materialized, and seconds are dropped before grouping.
            var filteredQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.SessionActivitySummaries)
                                            .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate 
                                                    && sessionSummary.SummaryDate >= queryStartDate)
                                            .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0)
                                            .Where(sessionSummary => sessionSummary.Granularity == granularity)
                                            .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                                            .Where(sessionSummary => desktopGroups.Contains(sessionSummary.DesktopGroup.Id)
                                                                    || desktopGroups.Count == 0);

            // Project the results into an anonymous type, which is a friendlier type for Entity Framework.
            var logOnCountsPerInterval1 = filteredQuery.Select(sessionSummary => new
                                                        {
                                                            Minute = sessionSummary.SummaryDate, 
                                                            LogOnCount = sessionSummary.TotalLogOnCount
                                                        }).ToList().Select(x => new
                                                        { 
                                                            Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), 
                                                            x.LogOnCount 
                                                        }).ToList();

            // Get the total attempts for each interval
            var logOnCountsPerInterval = logOnCountsPerInterval1.GroupBy(logonCount => logonCount.Minute.AddTicks((((logonCount.Minute.Subtract(offset)).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1)), (key, countGrouping) =>
                new TrendItem
                {
                    Date = key,
                    Value = countGrouping.Sum(u => u.LogOnCount)
                }).ToList();

            // Only intervals that contain rows reach this call, as a list of TrendItem keyed by
            // the start of each interval.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, logOnCountsPerInterval, false, this.DatabaseContext.TaskLogs, DataManagementTask.LogOnAggregation, this.DatabaseContext.VirtualSiteContext);
        }
    }
}
