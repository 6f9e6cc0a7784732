/*
 * Builds a trend of peak concurrent application instances from application activity summaries.
 * After validation, TrendHelper supplies the query bounds, summary granularity, an hour filter and
 * an interval offset. The database query filters summaries by delegated-admin scope, date range,
 * granularity, hour and the optional application and desktop group lists, then sums peaks for each
 * summary date. In memory, each date is cut to the minute, snapped to its interval start, and the
 * maximum is kept per interval before TrendHelper.GroupByTimeline places the results on the
 * timeline.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Each resulting TrendItem's Value is the largest per-date sum of
        /// PeakConcurrentInstanceCount within its interval, so it is a maximum of sums, not a sum
        /// of maxima.
        /// </summary>
        public IQueryable<TrendItem> GetUserApplicationUsageTrend(System.DateTime startDate,
            System.DateTime? endDate,
            Collection<System.Guid> desktopGroupFilter,
            Collection<System.Guid> applicationFilter,
            int intervalLength)
        {
            // When application data is disabled the method returns null, not an empty query, so
            // callers must check for null.
            if (!_isApplicationDataEnabled)
            {
                return null;
            }

            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // The hour condition is dropped when hourToQuery equals ETrendDetails.AllDay.
            // Likewise, an empty application or desktop group filter matches every summary.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // apply database filter across sessions that match the criteria
            var q = DelegatedAdminHelper
                .Filter(_delegatedAdminUser, DatabaseContext.ApplicationActivitySummaries)
                .Where(applicationSummary => applicationSummary.SummaryDate < queryEndDate && applicationSummary.SummaryDate >= queryStartDate)
                .Where(applicationSummary => applicationSummary.Granularity == granularity)
                .Where(applicationSummary => applicationSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(applicationSummary => applicationFilter.Contains(applicationSummary.ApplicationId) || applicationFilter.Count == 0)
                .Where(applicationSummary => desktopGroupFilter.Contains(applicationSummary.DesktopGroupId) || desktopGroupFilter.Count == 0)
                .GroupBy(applicationSummary =>
                        applicationSummary.SummaryDate);

            // compute aggregates For each session set
            var appInstancePeaksDateCollection = q
                .Select(sessionSummaryTime => new
                {
                    Minute = sessionSummaryTime.Key,
                    PeakConcurrentApplicationInstances = sessionSummaryTime.Sum(x => x.PeakConcurrentInstanceCount)
                }).ToList()
                .Select(x => new
                {
                    Minute = new System.DateTime(
                        x.Minute.Year,
                        x.Minute.Month,
                        x.Minute.Day,
                        x.Minute.Hour,
                        x.Minute.Minute,
                        0),
                    x.PeakConcurrentApplicationInstances
                }).ToList()
                .GroupBy(
                    appInstancePeaks =>
                    {
                        // Find the closest interval. Example: if interval length is 30 min the session will be associated with 3:30 or 3:00
                        var startTime = appInstancePeaks.Minute;
                        // Shifting by intervalOffset lets buckets start off the hour. For example,
                        // with 30-minute intervals, 3:47 snaps to 3:30 with no offset. With a
                        // 10-minute offset it is normalised to 3:37, and 7 minutes are removed to
                        // give 3:40.
                        var normalizedTime = appInstancePeaks.Minute.Subtract(intervalOffset);
                        return
                            startTime.AddTicks(
                                -1 * (normalizedTime.Ticks % (intervalLength * System.TimeSpan.TicksPerMinute)));
                    })   // group by time
                .Select(appInstancePeaksGroup => // for each group compute maximum concurrent application instances
                    new TrendItem
                    {
                        Date = appInstancePeaksGroup.Key,
                        Value = appInstancePeaksGroup.Max(sc => sc.PeakConcurrentApplicationInstances)
                    }).ToList();
            // The caller's original startDate and endDate are passed here, not the widened query
            // bounds.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, appInstancePeaksDateCollection, false, DatabaseContext.TaskLogs, DataManagementTask.ActiveApplications, DatabaseContext.VirtualSiteContext).AsQueryable();
        }
    }
}
