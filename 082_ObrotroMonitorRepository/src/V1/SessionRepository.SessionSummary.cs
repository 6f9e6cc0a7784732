/*
 * Builds per-desktop-group session statistics for a date range: average and peak user counts from
 * stored activity summary rows, distinct user counts, and an average number of concurrent sessions
 * from raw session durations. Desktop groups, summary rows and sessions are each read through
 * DelegatedAdminHelper.Filter and narrowed by the optional filters, where an empty collection
 * means no filter. Summary rows are padded with zero entries for every timeline point and desktop
 * group before averaging, so periods without data count as zero. The partial results are unioned,
 * summed per group and left-joined onto the list of active desktop groups, which fixes which rows
 * come back and supplies their names.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Fma.Monitor.BrokerCodes;
using System.Data.Entity.SqlServer;
using Obrotro.Monitor.Repository.V1.Helpers;
using ModelLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// The three filter collections must not be null, because Cast would throw on them. An
        /// empty collection disables that filter, and an empty connection state filter includes
        /// both connected and disconnected counts.
        /// </summary>
        public IQueryable<SessionSummary> GetSessionSummary(DateTime startDate, DateTime? endDate,
            Collection<Guid> desktopGroupFilter, Collection<SessionSupportCode> sessionSupportFilter,
            Collection<ConnectionState> connectionStateFilter)
        {
            #region Inputs validation

            // Validation runs before any query is built. The enum filters are checked as their
            // integer values.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(ConnectionState), connectionStateFilter.Cast<int>().ToList());

            #endregion Inputs validation

            // Only these two states feed the user counts. For example, a filter holding just
            // Connected makes includeConnected true and includeDisconnected false.
            bool includeConnected = connectionStateFilter.Contains(ConnectionState.Connected)
                                    || connectionStateFilter.Count == 0;
            bool includeDisconnected = connectionStateFilter.Contains(ConnectionState.Disconnected)
                                    || connectionStateFilter.Count == 0;

            // The granularity is derived from the requested range, with an open end measured to
            // the current UTC time. The query window, and the hour that daily rows must carry,
            // come from the same granularity.
            int granularity = TrendHelper.GetGranularity(startDate, endDate.HasValue ? endDate.Value : DateTime.UtcNow);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, granularity);
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, granularity);

            TimeSpan timeSpan = queryEndDate - queryStartDate;
            // The span is counted in days, including any partial day.
            double numOfDays = timeSpan.TotalDays;
            // Session durations end at the requested end, or at the current UTC time for an open-ended range.
            DateTime durationEndDate = endDate ?? DateTime.UtcNow;

            // A List<int> copy of the session support filter is used in the filters below, so
            // Contains compares against the integer SessionSupport column.
            List<int> sessionSupport = sessionSupportFilter.Cast<int>().ToList();

            // The timeline holds one point per granularity step across the requested range. It
            // drives the zero padding, so every group gets an entry for every point.
            Collection<DateTime> timeline = TrendHelper.BuildTimeline(startDate, endDate, granularity, null, null);

            // This list decides which groups appear in the result and supplies their names. Only
            // groups with LifecycleState 0 that pass the session support and id filters are kept,
            // and data for any other group is dropped at the final join.
            List<DesktopGroupDataTransfer> desktopGroupDataTransfers =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups)
                    .Where(dg => dg.LifecycleState == 0)
                    .Where(dg => sessionSupport.Contains(dg.SessionSupport) || sessionSupport.Count == 0)
                    .Where(dg => desktopGroupFilter.Contains(dg.Id) || desktopGroupFilter.Count == 0)
                    .Select(dg => new DesktopGroupDataTransfer()
                    {
                        Name = dg.Name,
                        Id = dg.Id
                    })
                    .ToList();

            // At day granularity or coarser, only rows whose SummaryDate hour equals hourToQuery
            // are kept. Finer granularities keep rows for every hour.
            var sessionActivitySummariesQuery =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                    .Where(dgs => dgs.SummaryDate >= queryStartDate && dgs.SummaryDate <= queryEndDate)
                    .Where(dgs => dgs.Granularity == granularity)
                    .Where(dgs => (dgs.SummaryDate.Hour == hourToQuery) || (granularity < Granularity.GRANULARITY_DAY))
                    .Where(dgs => sessionSupport.Contains(dgs.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                    .Where(dgs => desktopGroupFilter.Contains(dgs.DesktopGroup.Id) || desktopGroupFilter.Count == 0);

            // The query is materialized here, so that padding rows can be added to the list and
            // the grouping below runs in memory.
            var sessionSummaries =
                sessionActivitySummariesQuery.Select(dgs => new
                {
                    dgs.ConnectedSessionCount,
                    dgs.DisconnectedSessionCount,
                    DesktopGroupId = dgs.DesktopGroup.Id,
                    dgs.SummaryDate
                })
                    .ToList();

            foreach (DateTime time in timeline)
            {
                foreach (DesktopGroupDataTransfer desktopGroup in desktopGroupDataTransfers)
                {
                    // Only exact SummaryDate matches count. A stored row whose timestamp differs
                    // from the timeline point leaves that point unmatched, so a zero row is added
                    // next to it.
                    var dgs =
                        sessionSummaries.Find(
                            x => x.SummaryDate == time && x.DesktopGroupId == desktopGroup.Id);
                    if (dgs == null)
                    {
                        // This object has the same property names, order and types as the
                        // projection above, so the compiler treats both as one anonymous type and
                        // the Add compiles.
                        sessionSummaries.Add(new
                        {
                            ConnectedSessionCount = 0,
                            DisconnectedSessionCount = 0,
                            DesktopGroupId = desktopGroup.Id,
                            SummaryDate = time
                        });
                    }
                }
            }

            sessionSummaries = sessionSummaries.OrderBy(dgs => dgs.SummaryDate).ToList();

            // Group per DesktopGroup
            List<SessionSummary> desktopGroupSummaries = (
                from summaries in sessionSummaries
                group summaries by summaries.DesktopGroupId
                    into countGroup
                select new SessionSummary()
                {
                    // A padded zero row lowers the average and can never raise the peak. For
                    // example, connected 5 and disconnected 2 give 7 with no connection filter, or
                    // 5 when only Connected is requested.
                    AverageUserCount = countGroup.Average(c => (includeConnected ? c.ConnectedSessionCount : 0) + (includeDisconnected ? c.DisconnectedSessionCount : 0)),
                    PeakUserCount = countGroup.Max(c => (includeConnected ? c.ConnectedSessionCount : 0) + (includeDisconnected ? c.DisconnectedSessionCount : 0)),
                    DesktopGroup = new DesktopGroupDataTransfer()
                    {
                        Id = countGroup.Key
                    }
                }).ToList();

            // Sessions are kept when they overlap the query window: they start before its end, and
            // are either still open or end after its start. Sessions without a desktop group or a
            // user, and sessions that are Deleted or Removing, are excluded.
            var sessionsQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                                       .Where(sess => (sess.StartDate < queryEndDate) &&
                                                    (!sess.EndDate.HasValue || sess.EndDate.Value >
                                                        queryStartDate))
                                       .Where(sess => (sess.Machine.DesktopGroup != null) &&
                                                      (desktopGroupFilter.Contains(sess.Machine.DesktopGroup.Id) ||
                                                        desktopGroupFilter.Count == 0))
                                       .Where(sess => sess.User != null)
                                       .Where(sess => sess.LifecycleState != (int)ModelLifecycleState.Deleted)
                                       .Where(sess => sess.LifecycleState != (int)ModelLifecycleState.Removing);

            // Duration is measured in seconds. The start is clamped into the range from startDate
            // to durationEndDate, and the end is capped at durationEndDate. For example, a
            // still-open session that began before startDate counts the whole span from startDate
            // to durationEndDate. SQL Server DATEDIFF counts second boundaries crossed.
            var sessionsSelection = sessionsQuery.Select(sess => new
            {
                sess.StartDate,
                sess.EndDate,
                sess.SessionKey,
                UserId = sess.User.Id,
                Duration = SqlFunctions.DateDiff("s",
                    (sess.StartDate < startDate ? startDate : (sess.StartDate > durationEndDate ? durationEndDate : sess.StartDate)),
                    (sess.EndDate.HasValue && sess.EndDate.Value < durationEndDate ? sess.EndDate.Value : durationEndDate)),
                DesktopGroup = new DesktopGroupDataTransfer()
                {
                    Id = sess.Machine.DesktopGroup == null ? Guid.Empty : sess.Machine.DesktopGroup.Id
                }
            });

            // Materialized once, this session list is then grouped in memory, separately for the
            // distinct user counts and for the duration totals.
            var sessions = sessionsSelection.ToList();

            var connectedSummaries = from time in timeline
                                     from sess in sessions
                                     where (sess.StartDate <= time && (!sess.EndDate.HasValue || sess.EndDate > time))
                                     group sess by new
                                     {
                                         Time = time,
                                         DesktopGroupId = sess.DesktopGroup.Id,
                                         DesktopGroupName = sess.DesktopGroup.Name
                                     } into timeGroup
                                     select new
                                     {
                                         timeGroup.Key.Time,
                                         DesktopGroup = new DesktopGroupDataTransfer()
                                         {
                                             Id = timeGroup.Key.DesktopGroupId,
                                             Name = timeGroup.Key.DesktopGroupName
                                         },
                                         UserCount = timeGroup.Select(x => x.UserId).Distinct().Count()
                                     };

            var connectedSummariesList = connectedSummaries.ToList();

            foreach (DateTime time in timeline)
            {
                foreach (DesktopGroupDataTransfer desktopGroup in desktopGroupDataTransfers)
                {
                    if (connectedSummariesList.Find(x => x.Time == time && x.DesktopGroup.Id == desktopGroup.Id) == null)
                    {
                        connectedSummariesList.Add(new { Time = time, DesktopGroup = desktopGroup, UserCount = 0 });
                    }
                }
            }

            IEnumerable<SessionSummary> connectedSummariesSelection =
                from count in connectedSummariesList
                group count by new { count.DesktopGroup.Id } into countGroup
                select new SessionSummary()
                {
                    AverageUserCount = countGroup.Average(c => c.UserCount),
                    PeakUserCount = countGroup.Max(c => c.UserCount),
                    DesktopGroup = new DesktopGroupDataTransfer()
                    {
                        Id = countGroup.Key.Id
                    }
                };

            // Counts each user once per desktop group across the whole range, however many
            // sessions that user had.
            var uniqueUsers = from sess in sessions
                              group sess by new { sess.DesktopGroup.Id } into sessGroup
                              select new SessionSummary()
                              {
                                  UniqueUserCount = sessGroup.Select(s => s.UserId).Distinct().Count(),
                                  DesktopGroup = new DesktopGroupDataTransfer()
                                  {
                                      Id = sessGroup.Key.Id
                                  }
                              };

            var sessionSummariesSelection = from sess in sessions
                                            group sess by new { sess.DesktopGroup.Id } into sessGroup
                                            select new SessionSummary()
                                            {
                                                // Divides the total session seconds by the number of
                                                // seconds in the query window (days × 1440 minutes ×
                                                // 60), which gives the mean number of concurrent
                                                // sessions. For example, two 12-hour sessions in a
                                                // one-day window give 86400 / 86400 = 1.0.
                                                AverageSessionCount = (double)sessGroup.Sum(s => s.Duration) / (numOfDays * 1440 * 60),
                                                DesktopGroup = new DesktopGroupDataTransfer()
                                                {
                                                    Id = sessGroup.Key.Id
                                                }
                                            };

            // Each source below sets only some SessionSummary fields and leaves the others at
            // zero. The union keeps every entry, and the grouping that follows sums them per
            // desktop group to merge them into one row. The average and peak user counts come
            // from the summary rows alone, under the connection-state filter: the connected-user
            // figures would be summed onto them and count the users twice.
            var unionSelection = desktopGroupSummaries.Union(uniqueUsers).Union(sessionSummariesSelection);

            // Summing per group acts as a merge here, because each source row fills different
            // fields and leaves the rest at zero.
            var unionSelectionGrouped = from u in unionSelection
                                        group u by new { u.DesktopGroup.Id } into unionGrouped
                                        select new
                                        {
                                            DesktopGroup = new DesktopGroupDataTransfer()
                                            {
                                                Id = unionGrouped.Key.Id
                                            },
                                            PeakUserCount = unionGrouped.Sum(x => x.PeakUserCount),
                                            AverageSessionCount = unionGrouped.Sum(x => x.AverageSessionCount),
                                            AverageUserCount = unionGrouped.Sum(x => x.AverageUserCount),
                                            UniqueUserCount = unionGrouped.Sum(x => x.UniqueUserCount),
                                            AverageHoursPerDay = unionGrouped.Sum(x => x.AverageHoursPerDay),
                                        };

            // This left join emits exactly one row per desktop group in the filtered list. Groups
            // with no summary or session data get zeros rather than disappearing, and names come
            // from the list, since the other sources carry only Id.
            var joinedResult = from dg in desktopGroupDataTransfers
                               join r in unionSelectionGrouped on dg.Id equals r.DesktopGroup.Id into dgjoined
                               from dgs in dgjoined.DefaultIfEmpty()
                               select new SessionSummary()
                               {
                                   DesktopGroup = new DesktopGroupDataTransfer()
                                   {
                                       Id = dg.Id,
                                       Name = dg.Name
                                   },
                                   PeakUserCount = dgs == null ? 0 : dgs.PeakUserCount,
                                   AverageSessionCount = dgs == null ? 0 : dgs.AverageSessionCount,
                                   AverageUserCount = dgs == null ? 0 : dgs.AverageUserCount,
                                   UniqueUserCount = dgs == null ? 0 : dgs.UniqueUserCount,
                                   AverageHoursPerDay = dgs == null ? 0 : dgs.AverageHoursPerDay,
                               };

            // The results are fully materialized before AsQueryable, so any further query
            // operators run in memory rather than against the database.
            return joinedResult.ToList().AsQueryable();
        }
    }
}
