/*
 * Builds application-usage figures from application activity summary rows, after passing each
 * source through the delegated-admin filter, either as a per-interval trend of concurrent
 * instances or as one summary over a date range. Both methods return null when application data is
 * disabled. Both take their query window, granularity and hour from TrendHelper. Both filter by
 * desktop group, where an empty filter collection means every group. The trend groups rows by
 * summary date in the database, then truncates and buckets them in memory. The summary runs
 * several separate queries over the same filtered rows and merges their results.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<TrendItem> GetApplicationUsageCountTrend(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter, int intervalLength)
        {
            // Callers get null rather than an empty trend when application data is off, so they
            // must check for it.
            if (!this._isApplicationDataEnabled)
            {
                return null;
            }
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);

            var realStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var realEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            var realGranularity = TrendHelper.GetGranularity(intervalLength);
            // When the helper returns ETrendDetails.AllDay, the hour condition in the query below
            // matches every row.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            // Rows are summed per summary date in the database, truncated to the whole minute in
            // memory, then bucketed. Each bucket key is the minute moved back by the remainder of
            // its distance from intervalOffset modulo intervalLength minutes. For example, with
            // 15-minute intervals and an offset on the hour, 10:37 has a remainder of 7 minutes
            // and lands in 10:30. Each bucket's value is the highest per-minute sum inside it.
            var trendItems =
                DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                    .Where(
                        applicationSummary =>
                            (applicationSummary.SummaryDate <= realEndDate) &&
                            (applicationSummary.SummaryDate >= realStartDate) &&
                            (applicationSummary.Granularity == realGranularity) &&
                            (applicationSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay) &&
                            (desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) ||
                                desktopGroupFilter.Count == 0))
                    .GroupBy(
                        applicationSummary => applicationSummary.SummaryDate)
                    .Select(
                        sessionSummaryTime => new
                        {
                            Minute = sessionSummaryTime.Key,
                            Count = sessionSummaryTime.Sum(x => x.PeakConcurrentInstanceCount)
                        })
                    .ToList().Select(x => new
                    {
                        Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                        Count = x.Count
                    })
                    .ToList()
                    .GroupBy(appInstanceCount => appInstanceCount.Minute.AddTicks(-(appInstanceCount.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute))))
                    .Select(appInstanceCountGroup => new TrendItem()
                    {
                        Date = appInstanceCountGroup.Key,
                        Value = appInstanceCountGroup.Max(
                        sc => sc.Count)
                    })
                    .ToList();
            // The summary-table population task and its task logs are passed on, so the timeline
            // helper can fill in the intervals between startDate and endDate.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendItems, false,
                this.DatabaseContext.TaskLogs, DataManagementTask.PopulateApplicationSummaryTable, this.DatabaseContext.VirtualSiteContext);
        }

        public ApplicationUsageSummary GetApplicationUsageSummary(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter, int intervalLength)
        {
            if (!this._isApplicationDataEnabled)
            {
                return null;
            }
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // Only the dates are validated here, not the interval length or count. The window end
            // is exclusive (<), unlike the <= used in the trend.
            var realStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var realEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            var realGranularity = TrendHelper.GetGranularity(intervalLength);
            // Unlike the trend, this query applies the hour condition only at day granularity or
            // coarser.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate);

            // For each application, this takes its earliest summary row inside the window.
            var applicationActivityTrendQueryable =
                DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                    .Where(applicationSummary => (applicationSummary.SummaryDate < realEndDate) && (applicationSummary.SummaryDate >= realStartDate) && (applicationSummary.Granularity == realGranularity) && (applicationSummary.SummaryDate.Hour == hourToQuery || realGranularity < Granularity.GRANULARITY_DAY) && (desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0))
                    .GroupBy(applicationSummary => applicationSummary.ApplicationId)
                    .Select(
                        appGroup => appGroup.OrderBy(summary => summary.SummaryDate).FirstOrDefault());

            int startInsCount = 0;
            // The guard leaves startInsCount at 0 when no row matches, instead of summing an empty
            // set.
            if (applicationActivityTrendQueryable.Any())
            {
                // The sum adds up each application's StartingInstanceCount on its first row, which
                // counts the instances already running when the window opens.
                startInsCount = applicationActivityTrendQueryable.Sum(a => a.StartingInstanceCount);
            }

            // Grouping on the constant 1 folds every matching row into a single aggregate, so the
            // query yields zero or one summary. Instances are the launches plus the starting
            // instances, so 40 launches and 5 starting gives 45. Usage duration is summed in
            // seconds and divided by 3600, so 7200 becomes 2.0 hours.
            var applicationActivityQueryable =
                DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                    .Where(applicationSummary => (applicationSummary.SummaryDate < realEndDate) && (applicationSummary.SummaryDate >= realStartDate) && (applicationSummary.Granularity == realGranularity) && (applicationSummary.SummaryDate.Hour == hourToQuery || realGranularity < Granularity.GRANULARITY_DAY) && (desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0))
                    .GroupBy(applicationSummary => 1)
                    .Select(
                        appGroup => new ApplicationUsageSummary
                        {
                            ApplicationUsageDurationInHours = appGroup.Sum(x => x.TotalUsageDuration) / 3600d,
                            PeakConcurrentApplicationInstances = appGroup.Max(x => x.PeakConcurrentInstanceCount),
                            TotalApplicationInstances = appGroup.Sum(x => x.TotalLaunchesCount) + startInsCount,
                            TotalApplicationLaunches = appGroup.Sum(x => x.TotalLaunchesCount),
                        });

            // Counts the applications that existed during the window: created before its end, and
            // either not deleted or deleted (going by ModifiedDate) after its start. An
            // application matches the filter if any of its desktop groups is in the filter.
            var applicationTotalsCount = DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.Applications)
                .Where(applicationDefinition => (applicationDefinition.CreatedDate < realEndDate) && ((applicationDefinition.LifecycleState != (int)LifecycleState.Deleted) || (applicationDefinition.LifecycleState == (int)LifecycleState.Deleted && applicationDefinition.ModifiedDate > realStartDate)) &&
                    (applicationDefinition.DesktopGroups.Select(x => x.Id).Intersect(desktopGroupFilter).Any() || desktopGroupFilter.Count == 0))
                .Count();

            // Null here means no activity rows matched the filters.
            var applicationResult = applicationActivityQueryable.FirstOrDefault();

            if (applicationResult != null)
            {
                // Replaces the single-row maximum with the peak of the per-timestamp totals. For
                // example, two applications peaking at 3 and 4 on the same summary date give 7,
                // not 4. DefaultIfEmpty(0) gives 0 when nothing matches.
                applicationResult.PeakConcurrentApplicationInstances =
                    DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.ApplicationActivitySummaries)
                    .Where(applicationSummary => (applicationSummary.SummaryDate < realEndDate) && (applicationSummary.SummaryDate >= realStartDate) && (applicationSummary.Granularity == realGranularity) && (applicationSummary.SummaryDate.Hour == hourToQuery || realGranularity < Granularity.GRANULARITY_DAY) && (desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0))
                    .GroupBy(applicationSummary => applicationSummary.SummaryDate).Select(
                        appGroup => appGroup.Sum(x => x.PeakConcurrentInstanceCount)).DefaultIfEmpty(0).Max();

                // Counts the distinct users whose application instances overlap the window, with
                // instances that have no end date counting as still open. When a filter is given,
                // sessions on machines without a desktop group are left out.
                var distinctUsers = DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.ApplicationInstances)
                    .Join(this.DatabaseContext.Sessions, appInstances => appInstances.SessionKey, session => session.SessionKey, (appInstances, session) => new {appInstances, session})
                    .Where(h => h.appInstances.StartDate < realEndDate && (h.appInstances.EndDate > realStartDate || h.appInstances.EndDate == null))
                    .Where(h => (h.session.Machine.DesktopGroupId != null && desktopGroupFilter.Contains(h.session.Machine.DesktopGroupId.Value)) || desktopGroupFilter.Count == 0)
                    .Select(h => h.session.UserId.Value)
                    .Distinct()
                    .Count();

                // A count of zero is reported as null rather than 0.
                applicationResult.DistinctUsers = distinctUsers > 0 ? distinctUsers : null;
                applicationResult.ApplicationUsageCount = applicationTotalsCount;
                return applicationResult;
            }

            // With no activity the usage figures are zero, but the application count is still
            // returned, and DistinctUsers keeps its default.
            return new ApplicationUsageSummary
            {
                ApplicationUsageCount = applicationTotalsCount,
                ApplicationUsageDurationInHours = 0,
                PeakConcurrentApplicationInstances = 0,
                TotalApplicationInstances = 0,
                TotalApplicationLaunches = 0
            };
        }
    }
}
