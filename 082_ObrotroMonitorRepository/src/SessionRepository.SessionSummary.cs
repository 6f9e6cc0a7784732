/*
 * Builds one usage summary per desktop group for a date range, covering concurrent session counts,
 * distinct users and average hours per day. It validates the inputs, derives a granularity and
 * widened query bounds, then loads the active desktop groups the delegated admin may see.
 * Pre-aggregated activity rows are padded with zero rows so every timeline point has a value, and
 * are reduced by GetConcurrentSessionSummary. Sessions overlapping the window are loaded with
 * clipped durations and passed to GetTotalDurationSummary. The partial summaries are then merged
 * by group id and left-joined to the group list, and everything after the three database reads
 * runs in memory.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model;
using System.Collections.Generic;
using Obrotro.Monitor.Model.Enums;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity.SqlServer;
using ConnectionState = Obrotro.Monitor.Model.Enums.ConnectionState;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {

        /// <param name="startDate">Datetime</param>
        /// <param name="endDate">Datetime</param>
        /// <param name="desktopGroupFilter">Collection of Guid</param>
        /// <param name="sessionSupportFilter">Enum for the session support</param>
        /// <param name="connectionStateFilter">Enum for the connection state filter</param>
        public IQueryable<SessionSummary> GetSessionSummary(DateTime startDate, DateTime? endDate, Collection<Guid> desktopGroupFilter,
                           Collection<SessionSupportCode> sessionSupportFilter, Collection<ConnectionState> connectionStateFilter)
        {

            // Validation runs before any query, so bad dates or undefined enum values fail before
            // the database is touched.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // The enum filters are cast to int because ValidateEnum receives plain integer values.
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(ConnectionState), connectionStateFilter.Cast<int>().ToList());

            // An empty connection state filter means no restriction, so both flags are true. With
            // only Disconnected selected, includeConnected is false and includeDisconnected is
            // true.
            bool includeConnected = connectionStateFilter.Contains(ConnectionState.Connected) || connectionStateFilter.Count == 0;
            bool includeDisconnected = connectionStateFilter.Contains(ConnectionState.Disconnected) || connectionStateFilter.Count == 0;

            //Global Values
            int granularity = TrendHelper.GetGranularity(startDate, endDate.HasValue ? endDate.Value : DateTime.UtcNow);

            // For granularity at or above a day, only summary rows stamped at this hour are read,
            // which gives one row per bucket.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);
            // These bounds, not startDate and endDate, select the summary rows and decide which
            // sessions overlap the window.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, granularity);
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, granularity);

            //Global Values
            // Days between the widened query bounds, including any partial day.
            var numOfDays = (queryEndDate - queryStartDate).TotalDays;
            // Session durations end at the requested end, or at the current UTC time for an open-ended range.
            DateTime durationEndDate = endDate ?? DateTime.UtcNow;

            // Held as a plain int list so the Contains call below can be compared with the integer
            // SessionSupport column in the database query.
            List<int> sessionSupport = sessionSupportFilter.Cast<int>().ToList();

            // Create a timeline from given start and end times
            Collection<DateTime> timeline = TrendHelper.BuildTimeline(startDate, endDate, granularity, null, null, DatabaseContext.VirtualSiteContext, true);

            // Only active groups matching the session support and group filters are kept, and an
            // empty filter imposes no limit. The list is materialized because the padding loops
            // scan it and the final join enumerates it, and only groups in it appear in the
            // result.
            var DesktopGroups = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups).Where(dg => dg.LifecycleState == (int)LifecycleState.Active)
              .Where(dg => sessionSupport.Contains(dg.SessionSupport) || sessionSupport.Count == 0)
              .Where(dg => desktopGroupFilter.Contains(dg.Id) || desktopGroupFilter.Count == 0)
              .Select(dg => new DesktopGroupDataTransfer { Name = dg.Name, Id = dg.Id })
              .ToList();


            // For granularity finer than a day, every row in range is taken, whatever its hour.
            // The projection keeps just the two counts, the group id and the bucket date.
            var summaryQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
               .Where(dgs => dgs.SummaryDate >= queryStartDate && dgs.SummaryDate <= queryEndDate)
               .Where(dgs => dgs.Granularity == granularity)
               .Where(dgs => dgs.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
               .Where(dgs => sessionSupport.Contains(dgs.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
               .Where(dgs => desktopGroupFilter.Contains(dgs.DesktopGroup.Id) || desktopGroupFilter.Count == 0)
               .Select(dgs => new { ConnectedSessionCount = dgs.ConnectedSessionCount, DisconnectedSessionCount = dgs.DisconnectedSessionCount, DesktopGroupId = dgs.DesktopGroup.Id, SummaryDate = dgs.SummaryDate });

            // Casting to dynamic lets the padding loop add anonymous zero rows to the same list
            // without matching the query projection's static type.
            var sumInMemory = ((System.Linq.Enumerable.Cast<dynamic>(summaryQuery)).ToList());



            // Cost grows with timeline points times groups times rows, because each pair scans the
            // whole list.
            foreach (DateTime time in timeline)
            {
                foreach (DesktopGroupDataTransfer dg in DesktopGroups)
                {
                    // A missing pair gets a zero row, so idle buckets count in averages. With 3
                    // points, 2 groups and 4 rows found, 2 zero rows are added.
                    if (sumInMemory.Find(x => x.SummaryDate == time && x.DesktopGroupId == dg.Id) == null)
                    {
                        sumInMemory.Add(new { ConnectedSessionCount = 0, DisconnectedSessionCount = 0, DesktopGroupId = dg.Id, SummaryDate = time });
                    }
                }
            }
            // Sorting by date before grouping matters because GroupBy keeps source order within
            // each group, so each group reaches GetConcurrentSessionSummary in time order.
            sumInMemory = ((System.Linq.Enumerable.Cast<dynamic>(sumInMemory.OrderBy(dgs => dgs.SummaryDate)))).ToList();

            // Each group id yields one summary, and the connection flags decide which of the two
            // counts it considers.
            var concurrentSessionCounts = sumInMemory.GroupBy(summaries => summaries.DesktopGroupId)
                .Select(summaries => GetConcurrentSessionSummary(summaries, includeConnected, includeDisconnected)).ToList();

            // A session is kept when it starts before queryEndDate and is either open or ends
            // after queryStartDate. Duration is in seconds, with the start clamped between
            // startDate and durationEndDate and the end capped at durationEndDate. For a session
            // from 08:00 to 12:00, with startDate 10:00 and durationEndDate 11:00, it is 3600.
            var sessionsQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                .Where(sess => (sess.StartDate < queryEndDate && (sess.EndDate == null || ((DateTime)sess.EndDate) > queryStartDate)))
                .Where(sess => sess.Machine.DesktopGroup != null && ((desktopGroupFilter.Contains(sess.Machine.DesktopGroup.Id) || (desktopGroupFilter.Count == 0))))
                .Where(sess => sess.Machine.MachineRole == (int)MachineRole.VDA)
                .Where(sess => sess.User != null)
                .Where(sess => sess.LifecycleState != (int)LifecycleState.FailedConnect)
                .Where(sess => sess.LifecycleState != (int)LifecycleState.FailedLaunch)
                .Select(sess => new
                {
                    StartDate = sess.StartDate,
                    EndDate = sess.EndDate,
                    SessionKey = sess.SessionKey,
                    UserId = sess.User.Id,
                    Duration = SqlFunctions.DateDiff("s", sess.StartDate < startDate ? startDate : (sess.StartDate > durationEndDate ? durationEndDate : sess.StartDate), sess.EndDate.HasValue && sess.EndDate.Value < durationEndDate ? sess.EndDate.Value : durationEndDate),
                    DesktopGroup = new DesktopGroupDataTransfer
                    {
                        Id = sess.Machine.DesktopGroup == null ? Guid.Empty : sess.Machine.DesktopGroup.Id,
                    }
                });


            // After this read, all remaining work is in memory against the loaded list.
            var sessions = ((System.Linq.Enumerable.Cast<dynamic>(sessionsQuery).ToList()));


            // A session counts at a time point when the point falls between its start and end
            // inclusive. Sessions still open have a null EndDate and count at every point from
            // their start. Users are counted distinctly, so one user with two sessions in
            // a group counts once per point.
            var clustered = (((System.Linq.Enumerable.Cast<dynamic>(from time in timeline
                                                               from sess in sessions
                                                               where time >= sess.StartDate && (sess.EndDate == null || time <= sess.EndDate)
                                                               group sess by new { Time = time, DesktopGroupId = sess.DesktopGroup.Id, DesktopGroupName = sess.DesktopGroup.Name } into timeGroup
                                                               select new
                                                               {
                                                                   Time = timeGroup.Key.Time,
                                                                   DesktopGroup = new DesktopGroupDataTransfer
                                                                   {
                                                                       Id = timeGroup.Key.DesktopGroupId,
                                                                       Name = timeGroup.Key.DesktopGroupName
                                                                   },
                                                                   UserCount = timeGroup.Select(x => x.UserId).Distinct().Count()
                                                               })))).ToList();


            // The grouping above only yields points where some session was active, so this loop
            // adds the rest.
            foreach (DateTime time in timeline)
            {
                foreach (DesktopGroupDataTransfer dg in DesktopGroups)
                {
                    // Zero entries make idle points count. For four points with 2 users at two of
                    // them, the average is 1 instead of 2.
                    if (clustered.Find(x => x.Time == time && x.DesktopGroup.Id == dg.Id) == null)
                    {
                        clustered.Add(new { Time = time, DesktopGroup = dg, UserCount = 0 });
                    }
                }
            }

            // Calculate peak and average user counts per DG
            var peakAverageSessionCounts = clustered.GroupBy(x => new { Id = x.DesktopGroup.Id }).Select(countGroup => new SessionSummary
            {
                AverageUserCount = countGroup.Average(c => (int)c.UserCount),
                PeakUserCount = countGroup.Max(c => (int)c.UserCount),
                DesktopGroup = new DesktopGroupDataTransfer { Id = countGroup.Key.Id }
            });
            
            // Calculate approximate unique user count per DG
            var uniqueUsers = sessions.GroupBy(sess => new { Id = ((Guid)sess.DesktopGroup.Id) }).Select(sessGroup => new SessionSummary
            {
                UniqueUserCount = sessGroup.Select(s => (long)s.UserId).Distinct().Count(),
                DesktopGroup = new DesktopGroupDataTransfer { Id = ((Guid)sessGroup.Key.Id) }
            });

            // Create a sum of all session's durations per DG
            var totalDurations = sessions
                .GroupBy(sess => new { Id = ((Guid)sess.DesktopGroup.Id) })
                .Select(sessGroup => GetTotalDurationSummary(sessGroup.Key.Id, sessGroup, numOfDays));

            // Create a union of all sessions for each DG. The average and peak user counts come
            // from the concurrent session counts alone, under the connection state filter: the
            // per-point user counts would be summed onto them and count the users twice.
            var dgUnion = concurrentSessionCounts.Union(uniqueUsers).Union(totalDurations)
                .GroupBy(u => new { Id = u.DesktopGroup.Id }).Select(unionGrouped => new
                {
                    PeakUserCount = unionGrouped.Sum(x => x.PeakUserCount),
                    AverageSessionCount = unionGrouped.Sum(x => x.AverageSessionCount),
                    AverageUserCount = unionGrouped.Sum(x => x.AverageUserCount),
                    UniqueUserCount = unionGrouped.Sum(x => x.UniqueUserCount),
                    AverageHoursPerDay = unionGrouped.Sum(x => x.AverageHoursPerDay),
                    DesktopGroup = new DesktopGroupDataTransfer { Id = unionGrouped.Key.Id }
                });

            // Join all the DGs in the union with the original list of DGs so we know
            // the results are complete
            return (from dg in DesktopGroups
                    join r in dgUnion on dg.Id equals r.DesktopGroup.Id into dgJoined
                    from a in dgJoined.DefaultIfEmpty()
                    select new SessionSummary
                    {
                        // The name comes from the group list, because the merged entries carry
                        // only an id. Groups with no merged entry get zero for every figure.
                        DesktopGroup = new DesktopGroupDataTransfer { Id = dg.Id, Name = dg.Name },
                        PeakUserCount = a == null ? 0 : a.PeakUserCount,
                        AverageSessionCount = a == null ? 0 : a.AverageSessionCount,
                        AverageUserCount = a == null ? 0 : a.AverageUserCount,
                        UniqueUserCount = a == null ? 0 : a.UniqueUserCount,
                        AverageHoursPerDay = a == null ? 0 : a.AverageHoursPerDay
                    }).ToList().AsQueryable<SessionSummary>();
        }
    }
}
