/*
 * Computes, per desktop group, session and user statistics over a date range from two sources:
 * pre-aggregated activity summary rows at a granularity picked from the span of the range, and raw
 * sessions that overlap the range. Desktop groups are filtered by the delegated admin's scope,
 * active lifecycle state, session support and group ids. That filtered group list drives the
 * zero-filling of missing intervals and the final left join, so every group in it appears in the
 * result. Each metric family is built as partial SessionSummary objects, which are unioned and
 * summed per group, so all the database work is done before the method returns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Security.Claims;
using System.ServiceModel.Web;
using System.Collections.ObjectModel;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using System.Data;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Common;
using Constants = Obrotro.Monitor.Model.MonitorConstants;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// A sessionrepository which gets the session properties with applied filters.
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// An empty filter collection means no restriction on that dimension, so empty desktop
        /// group, session support and connection state filters together select every active group
        /// in scope. The returned sequence is already materialized.
        /// </summary>
        public IQueryable<SessionSummary> GetSessionSummary(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter, Collection<SessionSupportCode> sessionSupportFilter,
            Collection<Obrotro.Monitor.Model.Enums.ConnectionState> connectionStateFilter)
        {
            // Inputs are checked before any query is built, and the enum filters are checked
            // through their integer values.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(Obrotro.Monitor.Model.Enums.ConnectionState), connectionStateFilter.Cast<int>().ToList());

            // An empty connection state filter counts both states. Example: the filter {Connected}
            // gives includeConnected true and includeDisconnected false, so the peak and average
            // session counts below read only ConnectedSessionCount.
            bool includeConnected = connectionStateFilter.Contains(Obrotro.Monitor.Model.Enums.ConnectionState.Connected) || connectionStateFilter.Count == 0;
            // If the filter holds only other states, both flags are false and the session peak and
            // average fall back to 0.
            bool includeDisconnected = connectionStateFilter.Contains(Obrotro.Monitor.Model.Enums.ConnectionState.Disconnected) || connectionStateFilter.Count == 0;

            // An open-ended range is measured up to the current UTC time. The granularity value is
            // also used later as a number of seconds (AddSeconds) to find the end of each timeline
            // interval.
            int granularity = TrendHelper.GetGranularity(startDate, (endDate.HasValue) ? endDate.Value : DateTime.UtcNow);

            // Given the time range, what hour intervals need to queried from the DB (intervals are at hour:30 minutes) 
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            // Given the time range, what are the right start/end dates to query the DB?
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, granularity);
            DateTime queryStartDate = TrendHelper.GetQueryStartDate((DateTime?)startDate, granularity);
            // Days between the widened query bounds, including any partial day. This is the
            // divisor for AverageHoursPerDay.
            double numOfDays = (queryEndDate - queryStartDate).TotalDays;
            // Session durations end at the requested end, or at the current UTC time for an open-ended range.
            DateTime durationEndDate = endDate ?? DateTime.UtcNow;

            // Convert session support mask
            var sessionSupport = sessionSupportFilter.Cast<int>().ToList();

            // Build a timeline of discrete points in time (based off granularity) between the start date and end date
            var intervals = TrendHelper.BuildTimeline(startDate, endDate, granularity, null, null, this.DatabaseContext.VirtualSiteContext);

            // This list of groups decides which groups get zero rows for missing intervals and
            // which groups survive the final join.
            var repositoryFilteredDesktopGroups = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.DesktopGroups)
                .Where(dg => dg.LifecycleState == (int)LifecycleState.Active)
                .Where(dg => sessionSupport.Contains(dg.SessionSupport) || sessionSupport.Count == 0)
                .Where(dg => desktopGroupFilter.Contains(dg.Id) || desktopGroupFilter.Count == 0);

            //get the desktop groups to be queried
            var desktopGroups = repositoryFilteredDesktopGroups
                .Select(dg => new DesktopGroupDataTransfer() { Name = dg.Name, Id = dg.Id })
                .ToList();

            //do the actual query 
            var repositoryFilteredSessionActivitySummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.SessionActivitySummaries)
                .Where(dgs => dgs.SummaryDate >= queryStartDate && dgs.SummaryDate <= queryEndDate)
                .Where(dgs => dgs.Granularity == granularity)
                .Where(dgs => dgs.SummaryDate.Hour == hourToQuery || granularity < TimeGranularity.OneDay)
                .Where(dgs => sessionSupport.Contains(dgs.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                .Where(dgs => desktopGroupFilter.Contains(dgs.DesktopGroup.Id) || desktopGroupFilter.Count == 0);

            // The projection produces the same anonymous type, with the same property names, types
            // and order, as the literal added in the fill-in loop below, so those zero rows can go
            // into this list.
            var groupedInfo = repositoryFilteredSessionActivitySummaries
                .Select(dgs => new
                {
                    ConnectedSessionCount = dgs.ConnectedSessionCount,
                    DisconnectedSessionCount = dgs.DisconnectedSessionCount,
                    DesktopGroupId = dgs.DesktopGroup.Id,
                    SummaryDate = dgs.SummaryDate
                })
                .ToList();

            // Fill in the holes
            foreach (DateTime time in intervals)
            {
                // Each timeline point without a row for a group gets a zero row, so averages count
                // idle intervals. Example: with 24 points and rows in only 6 of them totalling 60
                // sessions, the average becomes 60 / 24 = 2.5 instead of 60 / 6 = 10.
                foreach (var dg in desktopGroups)
                {
                    if (groupedInfo.Find(x => x.SummaryDate == time && x.DesktopGroupId == dg.Id) == null)
                    {
                        groupedInfo.Add(new
                        {
                            ConnectedSessionCount = 0,
                            DisconnectedSessionCount = 0,
                            DesktopGroupId = dg.Id,
                            SummaryDate = time
                        });
                    }
                }
            }

            // Rows are put in time order before the per-group aggregation.
            groupedInfo = groupedInfo.OrderBy(dgs => dgs.SummaryDate).ToList();

            // When both states are included, each row's two counts are added before taking Max or
            // Average. Example: rows (3 connected, 1 disconnected) and (2, 4) give a peak of 6 and
            // an average of 5, while Connected alone gives a peak of 3 and an average of 2.5. The
            // nullable casts let the branch with neither state end in null, which ?? turns into 0.
            var dksQuery = groupedInfo
            .GroupBy(summaries => summaries.DesktopGroupId)
            .Select(summariesGrouped => new SessionSummary()
            {
                PeakSessionCount = (includeConnected && includeDisconnected ? summariesGrouped.Max(x => x.ConnectedSessionCount + x.DisconnectedSessionCount) :
                                        (includeConnected ? summariesGrouped.Max(x => (int?)x.ConnectedSessionCount) :
                                            (includeDisconnected ? summariesGrouped.Max(x => (int?)x.DisconnectedSessionCount) : null))) ?? 0,

                AverageSessionCount = (includeConnected && includeDisconnected ? summariesGrouped.Average(x => x.ConnectedSessionCount + x.DisconnectedSessionCount) :
                                        (includeConnected ? summariesGrouped.Average(x => (double?)x.ConnectedSessionCount) :
                                            (includeDisconnected ? summariesGrouped.Average(x => (double?)x.DisconnectedSessionCount) : null))) ?? 0,

                DesktopGroup = new DesktopGroupDataTransfer()
                {
                    Id = summariesGrouped.Key
                }
            })
            .ToList();

            //
            //  Repository query 
            //
            var sessionCountQuery =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Sessions)
                .Where(sess => sess.StartDate < queryEndDate && (!sess.EndDate.HasValue || sess.EndDate.Value > queryStartDate))
                .Where(sess => sess.Machine.DesktopGroup != null && (desktopGroupFilter.Contains(sess.Machine.DesktopGroup.Id) || desktopGroupFilter.Count == 0))
                .Where(sess => sess.Machine.MachineRole == (int)MachineRole.VDA)
                .Where(sess => sess.User != null)
                .Where(sess => sess.LifecycleState != (int)LifecycleState.Deleted)
                .Where(sess => sess.LifecycleState != (int)LifecycleState.Modified)
                .Select(sess => new
                {
                    StartDate = sess.StartDate,
                    EndDate = sess.EndDate,
                    SessionKey = sess.SessionKey,
                    UserId = sess.User.Id,
                    Duration = SqlFunctions.DateDiff("s",
                        (sess.StartDate < startDate) ? startDate : ((sess.StartDate > durationEndDate) ? durationEndDate : sess.StartDate),
                        (sess.EndDate.HasValue && sess.EndDate.Value < durationEndDate) ? sess.EndDate.Value : durationEndDate),
                    DesktopGroup = new DesktopGroupDataTransfer() { Id = (sess.Machine.DesktopGroup == null ? Guid.Empty : sess.Machine.DesktopGroup.Id) }
                })
                    .ToList();

            // The session list is already in memory. A session counts for an interval starting at
            // t when it started before t plus the granularity in seconds and was still open or
            // ended after t. Example: with 3600 seconds and t = 10:00, a 09:30 to 10:15 session
            // counts and an 11:00 start does not. A session that spans several intervals counts in
            // each of them, and users are counted as distinct within each group and interval.
            var uniqueUserDateToDGId =
            intervals.SelectMany(
                intervalInfo =>
                    sessionCountQuery.Where(
                        sess =>
                            (sess.StartDate < intervalInfo.AddSeconds((int)granularity) && (sess.EndDate == null || sess.EndDate > intervalInfo)))
                            .Select(sess => new
                            {
                                SummaryDate = intervalInfo,
                                Session = sess,
                            }))
                .GroupBy(timeGroup => new { SummaryDate = timeGroup.SummaryDate, DesktopGroupId = timeGroup.Session.DesktopGroup.Id, DesktopGroupName = timeGroup.Session.DesktopGroup.Name })
                .Select(timeGroup => new
                {
                    SummaryDate = timeGroup.Key.SummaryDate,
                    DesktopGroup = new DesktopGroupDataTransfer() { Id = timeGroup.Key.DesktopGroupId, Name = timeGroup.Key.DesktopGroupName },
                    UserCount = timeGroup.Select(x => x.Session.UserId).Distinct().Count()
                })
            .ToList();

            // Fill in the holes
            foreach (DateTime time in intervals)
            {
                // Zero user counts are added for intervals with no overlapping sessions, so the
                // user average runs over the whole timeline, just as the session average does.
                foreach (var dg in desktopGroups)
                {
                    if (uniqueUserDateToDGId.Find(x => x.SummaryDate == time && x.DesktopGroup.Id == dg.Id) == null)
                    {
                        // The dg element from desktopGroups is a DesktopGroupDataTransfer, which
                        // keeps this literal the same anonymous type as the projected rows.
                        uniqueUserDateToDGId.Add(new
                        {
                            SummaryDate = time,
                            DesktopGroup = dg,
                            UserCount = 0
                        });
                    }
                }
            }

            // Example: per-interval user counts of 0, 2 and 4 give AverageUserCount 2 and
            // PeakUserCount 4. These partial summaries set only the user average, the user peak
            // and the group id.
            var uniqueQuery =
            uniqueUserDateToDGId
                .GroupBy(countGroup => new { Id = countGroup.DesktopGroup.Id })
                .Select(countGroup => new SessionSummary
                {
                    AverageUserCount = countGroup.Average(c => c.UserCount),
                    PeakUserCount = countGroup.Max(c => c.UserCount),
                    DesktopGroup = new DesktopGroupDataTransfer { Id = countGroup.Key.Id }
                });

            // Users are counted as distinct across the whole range rather than per interval.
            // Example: if user A is active in three intervals and user B in one, UniqueUserCount
            // is 2. The durationQuery below sums each session's Duration, which the DateDiff
            // computed in the database after moving its start into the range from startDate to
            // durationEndDate and capping its end at durationEndDate.
            var uniqueUsers = sessionCountQuery
                .GroupBy(sess => new { Id = sess.DesktopGroup.Id })
                .Select(sessGroup => new SessionSummary
                {
                    UniqueUserCount = sessGroup.Select(s => s.UserId).Distinct().Count(),
                    DesktopGroup = new DesktopGroupDataTransfer { Id = sessGroup.Key.Id }
                });

            // Duration is in seconds and is clipped to the requested range. Example: 36000 seconds
            // in total over numOfDays = 5 gives 10 hours / 5 = 2.0 hours per day. numOfDays
            // counts a partial day too, so a span under one day is not divided by zero.
            var durationQuery = sessionCountQuery
            .GroupBy(sess => new { Id = sess.DesktopGroup.Id })
            .Select(userGroup => new SessionSummary
            {
                AverageHoursPerDay = userGroup.Sum(s => (double)s.Duration / (double)Constants.SecondsInAnHour) / (double)numOfDays,
                DesktopGroup = new DesktopGroupDataTransfer() { Id = userGroup.Key.Id }
            });
            //
            //  Repository query  finished
            //

            var activityCountUnion =
            uniqueQuery.Union(dksQuery);
            // The partial summaries from the four sources are merged into one sequence. Each
            // source holds at most one summary per group and fills its own fields.
            var activityUserUnion =
            activityCountUnion.Union(uniqueUsers);
            var activityDurationUnion =
            activityUserUnion.Union(durationQuery);

            // Summing each field per group merges the partial summaries into one row. A source
            // adds only the default value of the fields it leaves unset, so each metric keeps the
            // value from the source that computed it.
            var activity_stats = activityDurationUnion.GroupBy(u => new { Id = u.DesktopGroup.Id })
            .Select(unionGrouped => new
            {
                AverageSessionCount = unionGrouped.Sum(x => x.AverageSessionCount),
                PeakSessionCount = unionGrouped.Sum(x => x.PeakSessionCount),
                AverageUserCount = unionGrouped.Sum(x => x.AverageUserCount),
                UniqueUserCount = unionGrouped.Sum(x => x.UniqueUserCount),
                PeakUserCount = unionGrouped.Sum(x => x.PeakUserCount),
                AverageHoursPerDay = unionGrouped.Sum(x => x.AverageHoursPerDay),
                DesktopGroup = new DesktopGroupDataTransfer()
                {
                    Id = unionGrouped.Key.Id
                }
            });

            // This is a left join from the filtered group list. Groups with no activity get zeros
            // and the names from desktopGroups, while statistics for ids not in that list, such as
            // Guid.Empty or inactive groups, are dropped.
            var sessionSummaries = desktopGroups.
            GroupJoin(activity_stats, dg => dg.Id, r => r.DesktopGroup.Id, (dg, dgHelper) => new { dg = dg, dgJoined = dgHelper }).
            SelectMany(diff => diff.dgJoined.DefaultIfEmpty(), (diff, dgs) => new SessionSummary
            {
                DesktopGroup = new DesktopGroupDataTransfer()
                {
                    Id = diff.dg.Id,
                    Name = diff.dg.Name
                },
                PeakUserCount = dgs == null ? 0 : dgs.PeakUserCount,
                PeakSessionCount = dgs == null ? 0 : dgs.PeakSessionCount,
                AverageSessionCount = dgs == null ? 0.0 : dgs.AverageSessionCount,
                AverageUserCount = dgs == null ? 0.0 : dgs.AverageUserCount,
                UniqueUserCount = dgs == null ? 0 : dgs.UniqueUserCount,
                AverageHoursPerDay = dgs == null ? 0.0 : dgs.AverageHoursPerDay

            }).ToList();

            // Any operators applied to this queryable run in memory over the finished list, not in
            // the database.
            return sessionSummaries.AsQueryable();
        }
    }
}
