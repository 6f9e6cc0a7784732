/*
 * Builds the trend of peak concurrent application instances from the application activity
 * summaries, for chosen delivery groups and applications. It validates the dates and interval,
 * then gets the summary window, granularity, hour and interval offset from the trend helpers. The
 * database sums the peaks of all summaries that share a timestamp. Those sums are then grouped
 * into intervals in memory, and each interval keeps its largest sum. The trend helper finally
 * spreads the items over the whole timeline.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Data.Entity.Infrastructure;
using dtoProtocols = Obrotro.Fma.Monitor.BrokerCodes;



namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {


        /// <summary>
        /// An empty application or group filter means no narrowing on that field. intervalLength is
        /// in minutes, since the bucketing below multiplies it by TimeSpan.TicksPerMinute.
        /// </summary>
        public IQueryable<TrendItem> GetUserApplicationUsageTrend(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter, Collection<Guid> applicationFilter, int intervalLength)
        {
            // Returns null rather than an empty query when application data is off, so callers
            // must check for null.
            if (!_isApplicationDataEnabled) return null;

            // All three checks run before any query is built, and the interval count check also
            // takes the site context.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // The summary window comes from the helpers, not the raw dates, and it is half open,
            // so summaries stamped at queryEndDate are excluded.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // When this equals ETrendDetails.AllDay, the hour test is dropped and summaries at
            // every hour are kept.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // Each timestamp is first cut to the whole minute. It is then moved back by the
            // remainder of (timestamp minus this offset) over the interval length, so intervals
            // start at the offset. With intervalLength 15 and a 5-minute offset, 10:10 leaves a
            // remainder of 5 minutes and falls in the interval keyed 10:05. With no offset it
            // falls in 10:00.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // The delegated admin filter comes first, so totals only cover summaries this
            // administrator may see.
            var q = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationActivitySummaries)
                                .Where(applicationSummary => applicationSummary.SummaryDate < queryEndDate && applicationSummary.SummaryDate >= queryStartDate)
                                .Where(applicationSummary => applicationSummary.Granularity == granularity)
                                .Where(applicationSummary => applicationSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                                .Where(applicationSummary => applicationFilter.Contains(applicationSummary.ApplicationId) || applicationFilter.Count == 0)
                                .Where(applicationSummary => desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0)
                                .GroupBy(applicationSummary => applicationSummary.SummaryDate);

            // Per timestamp the peaks of all matching summaries are summed, then each interval
            // keeps the largest such sum. For example, with intervalLength 15, sums of 4 at 10:05
            // and 7 at 10:10 give one item of 7 for that interval.
            var trendItems = q.Select(sessionSummaryTime => new { Minute = sessionSummaryTime.Key, PeakConcurrentApplicationInstances = sessionSummaryTime.Sum(x => x.PeakConcurrentInstanceCount) })
                                      .ToList()
                                      .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.PeakConcurrentApplicationInstances })
                                      .ToList()
                                      .GroupBy(appInstancePeaks => appInstancePeaks.Minute
                                                                                   .AddTicks(appInstancePeaks.Minute
                                                                                                             .Subtract(intervalOffset)
                                                                                                             .Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                                      .Select(appInstancePeaksGroup => new TrendItem
                                      {
                                          Date = appInstancePeaksGroup.Key,
                                          Value = (double?)appInstancePeaksGroup.Max(sc => sc.PeakConcurrentApplicationInstances)
                                      })
                                      .ToList();


            // Fills the full timeline from startDate to endDate, so intervals without summaries
            // still appear as items.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendItems, false, DatabaseContext.TaskLogs, DataManagementTask.UserApplicationTrend, DatabaseContext.VirtualSiteContext).AsQueryable();
        }
    }
}
