/*
 * Builds the period trends behind the session views: per-desktop-group usage summaries, logon
 * duration and count trends, connection failure trends and per-group totals, and hour-of-day and
 * day-of-week logon step breakdowns. Every query keeps only desktop groups of delivery type 8, and
 * an empty desktopGroups array means all groups. Buckets are truncated to the day, hour or minute,
 * either by DbFunctions.CreateDateTime in the database or by new DateTime values in memory. The
 * granularity comes from an explicit flag or the QueryHelper tests on the TimeFilter, and the
 * detail methods read rows from GetLogOnBreakDownDetails. Most results are deferred and query
 * again on each enumeration.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity.SqlServer;
using Obrotro.Fma.Monitor;
using Obrotro.Monitor.Model;
using System.Data.Entity;
using Obrotro.Monitor.DataModel;
using LogOnStep = Obrotro.Monitor.Model.Enums.LogOnStep;
using BrokerCodes = Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Summarises per desktop group of delivery type 8: unique users, an average session figure
        /// and average hours per day. An empty desktopGroups array means all groups, and a null
        /// bound leaves that side of the range open.
        /// </summary>
        public IEnumerable<SessionSummary> GetDesktopGroupSummary(DateTime? from, DateTime? to, TimeFilter timeFilter, Guid[] desktopGroups)
        {
            // Sessions are selected by EndDate in (from, to]. AsEnumerable moves the grouping and
            // the distinct-user count into memory after the projection has run in the database.
            var firstPeriodData = this.ObjectContext.Sessions
                                      .Where(sess => (!from.HasValue || sess.EndDate > from) && 
                                                     (!to.HasValue || sess.EndDate <= to) &&
                                                     (sess.DesktopGroup != null && sess.DesktopGroup.DeliveryType == 8) &&
                                                     (desktopGroups.Length == 0 || desktopGroups.Contains(sess.DesktopGroupId)))
                                      .Select(sess =>
                                                  new
                                                      {
                                                          LogOnStartDate = sess.LogOn != null ? (DateTime?)sess.LogOn.StartDateTime : null,
                                                          EndDate = sess.EndDate,
                                                          UserId = sess.UserId,
                                                          TotalSessionHours = (int?)SqlFunctions.DateDiff(QueryHelper.HOUR, (from ?? sess.LogOn.StartDateTime) > sess.LogOn.StartDateTime ? from : sess.LogOn.StartDateTime, (sess.EndDate) < to ? (sess.EndDate) : to),
                                                          DesktopGroup = new DesktopGroupDataTransfer() { Id = sess.DesktopGroup.Id }
                                                      })
                                      .AsEnumerable()
                                      .GroupBy(sess => new { sess.DesktopGroup.Id })
                                      .Select(sessGroup =>
                                                  new SessionSummary
                                                      {
                                                          UniqueUserCount = sessGroup.Select(s => s.UserId).Distinct().Count(),
                                                          DesktopGroup = new DesktopGroupDataTransfer() { Id = sessGroup.Key.Id }
                                                      });

            // Connections are selected by StartTime in the half-open range (from, to], while
            // sessions above use EndDate. A missing bound leaves that side open.
            var secondPeriodData = this.ObjectContext.Connections
                                       .Where(sess => (!from.HasValue || sess.StartTime > from) &&
                                                      (!to.HasValue || sess.StartTime <= to) &&
                                                      (sess.DesktopGroup != null && sess.DesktopGroup.DeliveryType == 8) &&
                                                      (desktopGroups.Length == 0 || desktopGroups.Contains(sess.DesktopGroupId)))
                                       .Select(sess =>
                                                             new
                                                             {
                                                                 StartTime = sess.StartTime,
                                                                 EndTime = sess.EndTime,
                                                                 UserId = sess.UserId,
                                                                 SessionDuration = SqlFunctions.DateDiff(QueryHelper.EndDate, sess.StartTime, sess.EndTime),
                                                                 TotalSessionHours = (int?)SqlFunctions.DateDiff(QueryHelper.HOUR, (from ?? sess.StartTime) > sess.StartTime ? (from ?? sess.StartTime) : sess.StartTime, (to ?? sess.EndTime) < (sess.EndTime ?? SqlFunctions.GetUtcDate()) ? to ?? sess.EndTime ?? SqlFunctions.GetUtcDate() : sess.EndTime ?? SqlFunctions.GetUtcDate()),
                                                                 DesktopGroup = sess.DesktopGroup
                                                             })
                                       .GroupBy(c => c.DesktopGroup.Id)
                                       .Select(sessCounts =>
                                                           new SessionSummary
                                                               {
                                                                   UniqueUserCount = sessCounts.Select(sess => new { sess.UserId }).Distinct().Count(),
                                                                   PeakUserCount = 1,
                                                                   AverageSessionCount = (timeFilter.Days > 0 && (QueryHelper.DatesUseDayTimeFilter(from, to) || QueryHelper.TimeFilterUseDayFilter(timeFilter)) ? sessCounts.Sum(sess => (int?)sess.SessionDuration) / timeFilter.Days : null) ?? 0,
                                                                   AverageHoursPerDay = (sessCounts.Sum(sess => (int?)sess.TotalSessionHours)/(double?)(from != null && to != null && timeFilter.Days > 0 ? timeFilter.Days : 1)) ?? 0,
                                                                   DesktopGroup = new DesktopGroupDataTransfer() { Id = sessCounts.Key }
                                                               });

            // Both partial summaries are merged and regrouped by desktop group id, so each group
            // ends up with the sum of its session-based and connection-based figures. The
            // session-based part sets only UniqueUserCount, so it adds nothing but its defaults to
            // the other totals.
            var union = secondPeriodData.AsEnumerable().Union(firstPeriodData);
            // The anonymous-type key compares by Id value, so the connection-based and
            // session-based rows of one desktop group land in the same bucket, and everything from
            // here on runs in memory. A group appears only if at least one partial query produced
            // a row for it. In the connection part, AverageSessionCount is the summed
            // SessionDuration divided by timeFilter.Days, but only when Days is positive and a day
            // test holds. Otherwise it is 0.
            var unionGrouped = union.GroupBy(u => new { u.DesktopGroup.Id });
            // Each metric is the plain sum of the group's partial rows, so partial UniqueUserCount
            // values 3 and 2 give 5 without comparing user ids. AverageHoursPerDay comes from the
            // connection part. Each connection's hours are counted with DateDiff from the later of
            // from and StartTime to the earlier of to and EndTime, using the current UTC time for
            // an open connection. The hours are then summed and divided by timeFilter.Days when
            // both bounds are set and Days is positive, and by 1 otherwise. Example: with from
            // 10:00 and to 18:00, a connection from 08:00 to 12:00 gives 2 hours, and 14 summed
            // hours over 7 days give 2.
            var desktopGroupSummaries = unionGrouped.Select(r => new { DesktopGroup = new DesktopGroupDataTransfer() { Id = r.Key.Id }, 
                                                                     PeakUserCount = r.Sum(x => x.PeakUserCount), 
                                                                     AverageSessionCount = r.Sum(x => x.AverageSessionCount), 
                                                                     AverageUserCount = r.Sum(x => x.AverageUserCount), 
                                                                     UniqueUserCount = r.Sum(x => x.UniqueUserCount), 
                                                                     AverageHoursPerDay = r.Sum(x => x.AverageHoursPerDay) });

            // Every desktop group of delivery type 8 that passes the selection is listed here, so
            // groups with no activity still appear in the result.
            var desktopGroupList = this.ObjectContext.DesktopGroups
                                       .Where(dg => dg.DeliveryType == 8 && (desktopGroups.Length == 0 || desktopGroups.Contains(dg.Id)))
                                       .Select(dg => new DesktopGroupDataTransfer() { Id = dg.Id, Name = dg.Name })
                                       .AsEnumerable();

            // The group join pairs each listed desktop group with every summary whose
            // DesktopGroup.Id matches, and leaves dgJoined empty for groups with no activity.
            // Example: if groups A and B are listed and only A has a summary, A gets one match and
            // B gets none. Both inputs are in-memory sequences, so the join runs in LINQ to
            // Objects, and enumerating the result runs the desktop group, connection and session
            // queries.
            var desktopGroupsJoined = from dg in desktopGroupList
                                      join dgs in desktopGroupSummaries on dg.Id equals dgs.DesktopGroup.Id into dgJoined
                                      select new { dg, dgJoined };

            // This is a left join: a group with no summary gets zeros in every metric instead of
            // being dropped.
            return desktopGroupsJoined.SelectMany(a => a.dgJoined.DefaultIfEmpty(),
                                                   (a, dgs) => new SessionSummary
                                                       {
                                                           DesktopGroup = new DesktopGroupDataTransfer() { Id = a.dg.Id, Name = a.dg.Name },
                                                           PeakUserCount = dgs == null ? 0 : dgs.PeakUserCount,
                                                           AverageSessionCount = dgs == null ? 0 : dgs.AverageSessionCount,
                                                           AverageUserCount = dgs == null ? 0 : dgs.AverageUserCount,
                                                           UniqueUserCount = dgs == null ? 0 : dgs.UniqueUserCount,
                                                           AverageHoursPerDay = dgs == null ? 0 : dgs.AverageHoursPerDay
                                                       });
        }

        /// <summary>
        /// Returns the average logon duration per day or per hour for logons ending in (from, to].
        /// </summary>
        public IEnumerable<TrendItem> GetLogOnDurationTrends(DateTime from, DateTime to, TimeFilter timeFilter, bool useDayTimeFilter, Guid[] desktopGroups)
        {
            // Starting from an empty sequence means the method never returns null, and only the
            // branches below replace it. The query built next is composed but not run, so nothing
            // reaches the database until the caller enumerates the result.
            var result = Enumerable.Empty<TrendItem>();
            // Only logons that have ended are counted, bucketed by their end time in (from, to],
            // and only for sessions whose desktop group has delivery type 8 and matches the
            // selection. An empty selection means all groups.
            var query = this.ObjectContext.LogOns.Where(lo => lo.EndDateTime.HasValue && lo.EndDateTime > from && lo.EndDateTime <= to
                                                              && (lo.Session.DesktopGroup != null && lo.Session.DesktopGroup.DeliveryType == 8)
                                                              && (desktopGroups.Length == 0 || desktopGroups.Contains(lo.Session.DesktopGroupId)));

            // The day flag takes precedence over the time filter. When neither the day test nor
            // the hour test holds, the result stays empty.
            if (useDayTimeFilter || QueryHelper.TimeFilterUseDayFilter(timeFilter))
            {
                // The day key is built in the database by CreateDateTime from the year, month and
                // day of EndDateTime with a zero time, so every logon ending on one calendar day
                // shares a key. Example: logons ending at 09:15 and 17:40 on the same day both
                // group under that day at 00:00, while one ending at 00:05 the next day starts a
                // new bucket.
                result = from l in query
                         group l by (DbFunctions.CreateDateTime(l.EndDateTime.Value.Year, l.EndDateTime.Value.Month, l.EndDateTime.Value.Day, 0, 0, 0))
                             into durationGrouping
                             select
                                 new TrendItem
                                     {
                                         // The key is nullable because CreateDateTime returns
                                         // DateTime?, and .Value unwraps it, which works because
                                         // the query has already required EndDateTime. Value is a
                                         // weighted mean, total Duration over total LogOns.
                                         // Example: a row with Duration 120 and LogOns 2 plus a
                                         // row with Duration 30 and LogOns 1 give 150 / 3 = 50.
                                         // The double? casts let a SQL sum that comes back null
                                         // pass through as null instead of raising an error.
                                         Date = durationGrouping.Key.Value,
                                         Value = (durationGrouping.Sum(u => (double?)u.Duration) / durationGrouping.Sum(u => (double?)u.LogOns))
                                     };

            }
            else if(QueryHelper.TimeFilterUseHourFilter(timeFilter))
            {
                // Hourly buckets keep the date and hour of EndDateTime and drop minutes and
                // seconds.
                result = from l in query
                         group l by (DbFunctions.CreateDateTime(l.EndDateTime.Value.Year, l.EndDateTime.Value.Month, l.EndDateTime.Value.Day, l.EndDateTime.Value.Hour, 0, 0))
                             into durationGrouping
                             select
                                 new TrendItem
                                     {
                                         // The hourly Value uses the same weighted mean as the day
                                         // branch, summed Duration over summed LogOns. Example:
                                         // logons ending at 14:05 and 14:58 fall into the 14:00
                                         // bucket of their day, and one ending at exactly 15:00
                                         // starts the 15:00 bucket. The hour is taken from the
                                         // stored EndDateTime value as it is, with no time zone
                                         // conversion.
                                         Date = durationGrouping.Key.Value,
                                         Value = (durationGrouping.Sum(u => (double?)u.Duration) / durationGrouping.Sum(u => (double?)u.LogOns))
                                     };

            }

            // When a branch ran, result is an unexecuted IQueryable, so the database query runs
            // each time a caller enumerates it and reflects the data at that moment.
            return result;
        }

        /// <summary>
        /// Returns the summed logon count per day or per hour for logons ending in (from, to].
        /// </summary>
        public IEnumerable<TrendItem> GetLogOnCountTrends(DateTime from, DateTime to, TimeFilter timeFilter, bool useDayTimeFilter, Guid[] desktopGroups)
        {
            // Starting empty keeps the return value non-null when neither the day test nor the
            // hour test passes. The predicate below is only composed here and runs when the result
            // is enumerated.
            var result = Enumerable.Empty<TrendItem>();
            // Same selection as the duration trend, so counts and durations line up bucket for
            // bucket.
            var query = this.ObjectContext.LogOns.Where(lo => lo.EndDateTime.HasValue && lo.EndDateTime > from && lo.EndDateTime <= to
                                                              && (lo.Session.DesktopGroup != null && lo.Session.DesktopGroup.DeliveryType == 8)
                                                              && (desktopGroups.Length == 0 || desktopGroups.Contains(lo.Session.DesktopGroupId)));

            // useDayTimeFilter takes precedence, and the timeFilter tests are consulted only when
            // it is false, as in GetLogOnDurationTrends. A caller passing true therefore gets day
            // buckets whatever timeFilter says.
            if (useDayTimeFilter || QueryHelper.TimeFilterUseDayFilter(timeFilter))
            {
                // Day buckets use the same midnight key as the duration trend, built in the
                // database from the year, month and day of EndDateTime, so each day's count lines
                // up with its average duration. Example: logons ending at 06:10 and 23:59 on one
                // day share that day's key.
                result = from l in query
                         group l by (DbFunctions.CreateDateTime(l.EndDateTime.Value.Year, l.EndDateTime.Value.Month, l.EndDateTime.Value.Day, 0, 0, 0))
                             into countGrouping
                             select
                                 new TrendItem
                                     {
                                         // Value sums the LogOns column instead of counting rows,
                                         // so a single row carrying LogOns 3 adds three to its
                                         // day. Example: rows with LogOns 3, 1 and 2 ending on the
                                         // same day give Value 6. The double? cast keeps a null
                                         // SQL sum as null.
                                         Date = countGrouping.Key.Value,
                                         Value = (countGrouping.Sum(u => (double?)u.LogOns))
                                     };

            }
            else if(QueryHelper.TimeFilterUseHourFilter(timeFilter))
            {
                // Hourly buckets keep the year, month, day and hour of EndDateTime and zero the
                // minutes and seconds, so 08:00 and 08:59 share the 08:00 key. Example: a logon
                // ending at 23:59 falls into 23:00 of its day, and one ending at 00:00 the next
                // day falls into that day's 00:00 bucket.
                result = from l in query
                    group l by (DbFunctions.CreateDateTime(l.EndDateTime.Value.Year, l.EndDateTime.Value.Month, l.EndDateTime.Value.Day, l.EndDateTime.Value.Hour, 0, 0))
                    into countGrouping
                    select
                        new TrendItem
                        {
                            // Key.Value has a value because only rows with EndDateTime set reach
                            // the grouping. The sum uses the same LogOns column as the day branch,
                            // so rows with LogOns 2 and 5 in the 08:00 hour give Value 7.
                            Date = countGrouping.Key.Value,
                            Value = (countGrouping.Sum(u => (double?)u.LogOns))
                        };

            }

            // When a branch ran, this is a deferred database query that runs again on each
            // enumeration. A time filter that passes neither test gives an empty sequence even if
            // logons exist in the window.
            return result;
        }

        /// <summary>
        /// Returns connection failures per day or per hour, each with a total and a count per
        /// failure log.
        /// </summary>
        public IEnumerable<ConnectionFailureTrend> GetConnectionFailureTrends(DateTime from, DateTime to, bool useDayTimeFilter, Guid[] desktopGroups)
        {
            // These are the distinct failure categories under the same predicate as the query
            // below. They limit the per-log breakdown to categories seen in the window.
            IEnumerable<int> failureCodes = ObjectContext.Connections.Where(fl => fl.EndTime.HasValue && fl.EndTime > from && fl.EndTime <= to
                                                                                   && fl.FailureLogId.HasValue && fl.FailureLog.FailureType == (int)BrokerCodes.FailureType.Connection
                                                                                   && (fl.DesktopGroup != null && fl.DesktopGroup.DeliveryType == 8)
                                                                                   && (desktopGroups.Length == 0 || desktopGroups.Contains(fl.DesktopGroupId)))
                                                          .Select(set => set.FailureLog.Category).Distinct();

            // This uses the same predicate as failureCodes. Keep the two in step, or the per-log
            // breakdown can drop categories.
            var query = this.ObjectContext.Connections.Where(fl => fl.EndTime.HasValue && fl.EndTime > from && fl.EndTime <= to
                                                                    && fl.FailureLogId.HasValue && fl.FailureLog.FailureType == (int)BrokerCodes.FailureType.Connection
                                                                    && (fl.DesktopGroup != null && fl.DesktopGroup.DeliveryType == 8)
                                                                    && (desktopGroups.Length == 0 || desktopGroups.Contains(fl.DesktopGroupId)));

            // Both branches of the if/else below reassign this, so the returned sequence is always
            // one of the two grouped queries built from query.
            var failureTrends = Enumerable.Empty<ConnectionFailureTrend>();

            // No time filter is passed here, so every request that is not day-level falls into
            // hourly buckets.
            if (useDayTimeFilter)
            {
                // Day buckets are keyed by midnight of EndTime, built in the database. Connections
                // without EndTime never reach this point, so every key has a value. The nullable
                // key goes into Date as it is, without .Value, unlike the TrendItem methods.
                failureTrends = from fl in query
                                group fl by (DbFunctions.CreateDateTime(fl.EndTime.Value.Year, fl.EndTime.Value.Month, fl.EndTime.Value.Day, 0, 0, 0))
                                    into failureCountGroup
                                    select new ConnectionFailureTrend
                                               {
                                                   // TotalFailureCount sums the Count column over every
                                                   // matching failed connection in the day.
                                                   // FailureCounts then regroups the same rows by their
                                                   // FailureLog entity and keeps only those whose
                                                   // Category appears in failureCodes. Example: three
                                                   // connections in one day that share one failure log,
                                                   // with Counts 1, 1 and 2, give TotalFailureCount 4
                                                   // and a single FailureCounts row with Count 4.
                                                   Date = failureCountGroup.Key,
                                                   TotalFailureCount = failureCountGroup.Sum(set => set.Count),
                                                   FailureCounts = from failureGroup in failureCountGroup
                                                                   where failureCodes.Contains(failureGroup.FailureLog.Category)
                                                                   group failureGroup by failureGroup.FailureLog
                                                                       into failureLogGroup
                                                                       select new
                                                                                  {
                                                                                      // Each FailureCounts row carries the FailureLog
                                                                                      // entity, its Category cast to int, and the summed
                                                                                      // Count for that log within the bucket. The grouping
                                                                                      // is by log rather than by category, so two failure
                                                                                      // logs with the same category stay as separate rows.
                                                                                      // Example: logs X and Y of one category with Counts
                                                                                      // 2 and 3 give two rows, not one row of 5.
                                                                                      FailureLog = failureLogGroup.Key,
                                                                                      Category = (int) failureLogGroup.Key.Category,
                                                                                      Count = failureLogGroup.Sum(set => set.Count)
                                                                                  }
                                               };
            }
            else
            {
                // Hourly buckets keep the date and hour of EndTime.
                failureTrends = from fl in query
                                group fl by (DbFunctions.CreateDateTime(fl.EndTime.Value.Year, fl.EndTime.Value.Month, fl.EndTime.Value.Day, fl.EndTime.Value.Hour, 0, 0))
                                    into failureCountGroup
                                    select new ConnectionFailureTrend
                                    {
                                        // The hourly key keeps the date and hour of EndTime and,
                                        // as in the day branch, goes into Date still nullable.
                                        // Example: a failure ending at 16:45 lands in the 16:00
                                        // bucket of its day.
                                        Date = failureCountGroup.Key,
                                        TotalFailureCount = failureCountGroup.Sum(set => set.Count),
                                        FailureCounts = from failureGroup in failureCountGroup
                                                        where failureCodes.Contains(failureGroup.FailureLog.Category)
                                                        group failureGroup by failureGroup.FailureLog
                                                            into failureLogGroup
                                                            select new
                                                            {
                                                                // Mirrors the day branch, with one row per
                                                                // FailureLog within the hour, its category as an int
                                                                // and the summed Count. Example: failures at 10:05
                                                                // and 10:40 under one log, with Counts 2 and 1, give
                                                                // that log Count 3 in the 10:00 bucket.
                                                                FailureLog = failureLogGroup.Key,
                                                                Category = (int)failureLogGroup.Key.Category,
                                                                Count = failureLogGroup.Sum(set => set.Count)
                                                            }
                                    };
            }


            // The result is returned unexecuted. The outer buckets and their nested FailureCounts
            // are produced when the caller enumerates it, and each enumeration queries again.
            return failureTrends;

        }

        /// <summary>
        /// This uses the same connection failure selection as GetConnectionFailureTrends, but
        /// returns only the total per bucket.
        /// </summary>
        public IEnumerable<TrendItem> GetFailureCountTrends(DateTime from, DateTime to, bool useDayTimeFilter, Guid[] desktopGroups)
        {
            // Selects ended connections with EndTime in (from, to], a failure log of the
            // connection failure type, and a desktop group of delivery type 8 in the selection,
            // where an empty array means all groups. The same predicate appears in
            // GetConnectionFailureTrends and GetDesktopGroupFailureBreakdown, so their totals
            // agree for the same arguments only while all copies stay identical.
            var query = this.ObjectContext.Connections.Where(fl => fl.EndTime.HasValue && fl.EndTime > from && fl.EndTime <= to
                                                                   && fl.FailureLogId.HasValue && fl.FailureLog.FailureType == (int)BrokerCodes.FailureType.Connection 
                                                                   && (fl.DesktopGroup != null && fl.DesktopGroup.DeliveryType == 8)
                                                                   && (desktopGroups.Length == 0 || desktopGroups.Contains(fl.DesktopGroupId)));
                                                                 
            // Declared as IEnumerable<TrendItem> so that either grouped query can be assigned to
            // it.
            var failureTrends = Enumerable.Empty<TrendItem>();
            // Only the flag chooses the bucket size here. With no time filter to consult, false
            // always means hourly buckets.
            if (useDayTimeFilter)
            {
                // The day key is midnight of EndTime. Value sums Count for every matching failed
                // connection that ended that day, cast to double? so that a null SQL sum stays
                // null. Example: Counts 2, 1 and 4 on one day give Value 7.
                failureTrends = from fl in query
                                group fl by (DbFunctions.CreateDateTime(fl.EndTime.Value.Year, fl.EndTime.Value.Month, fl.EndTime.Value.Day, 0, 0, 0))
                                    into failureCountGroup
                                    select
                                        new TrendItem { Date = failureCountGroup.Key.Value,
                                                        Value = (failureCountGroup.Sum(x => (double?)x.Count))
                                                      };
            }
            else
            {
                // Hourly buckets keep the date and hour of EndTime and drop minutes and seconds.
                failureTrends = from fl in query
                                group fl by (DbFunctions.CreateDateTime(fl.EndTime.Value.Year, fl.EndTime.Value.Month, fl.EndTime.Value.Day, fl.EndTime.Value.Hour, 0, 0))
                                    into failureCountGroup
                                    select
                                        new TrendItem
                                            {
                                                // Example: failures ending at 10:05 with Count 2 and
                                                // at 10:55 with Count 1 give one item dated 10:00
                                                // with Value 3, and one ending at 11:00 starts the
                                                // next bucket.
                                                Date = failureCountGroup.Key.Value,
                                                Value = (failureCountGroup.Sum(x => (double?)x.Count))
                                            };
            }

            // Returned as a deferred database query, so each enumeration runs it again and the
            // counts reflect the data at that moment.
            return failureTrends;
        }

        /// <summary>
        /// Returns the connection failure count per desktop group, including groups with none,
        /// ordered by count and then by name.
        /// </summary>
        public IEnumerable<DesktopGroupBreakdown> GetDesktopGroupFailureBreakdown(DateTime from, DateTime to, Guid[] desktopGroups)
        {

            // Failures are grouped by the DesktopGroup entity, and both its id and name are copied
            // into the result.
            var failuresGroupedByDesktopGroups = from fls in this.ObjectContext.Connections.Where(fl => fl.EndTime.HasValue && fl.EndTime > @from && fl.EndTime <= to
                                                                                         && fl.FailureLogId.HasValue && fl.FailureLog.FailureType == (int)BrokerCodes.FailureType.Connection
                                                                                         && (fl.DesktopGroup != null && fl.DesktopGroup.DeliveryType == 8)
                                                                                         && (desktopGroups.Length == 0 || desktopGroups.Contains(fl.DesktopGroupId)))
                                                 group fls by fls.DesktopGroup
                                                 into failureCountGroup
                                                 select new DesktopGroupBreakdown()
                                                     {
                                                         // Grouping by the DesktopGroup entity makes both Id
                                                         // and Name available on the key. Count sums the
                                                         // Count column across the group's failed
                                                         // connections, so rows with Counts 1, 2 and 2 give
                                                         // 5. Groups with no failures produce no row here.
                                                         DesktopGroup = new DesktopGroupDataTransfer() { Id = failureCountGroup.Key.Id, Name = failureCountGroup.Key.Name },
                                                         Count = failureCountGroup.Sum(set => set.Count)
                                                     };
                    

            // All matching groups are listed so that groups without failures are kept with a count
            // of 0.
            var desktopGroupsQuery = this.ObjectContext.DesktopGroups
                                         .Where(dg => dg.DeliveryType == 8 && (desktopGroups.Length == 0 || desktopGroups.Contains(dg.Id)))
                                         .Select(dg => new DesktopGroupDataTransfer() { Id = dg.Id, Name = dg.Name })
                                         .AsEnumerable();
            
            // desktopGroupsQuery is enumerated in memory, so this group join runs in LINQ to
            // Objects and pulls the failure totals from the database when it is enumerated.
            // groupsWithData is empty for a group with no failures in the window. Example: with
            // groups A, B and C listed and failures only in A and C, B gets an empty match set,
            // which DefaultIfEmpty below turns into one row with Count 0.
            var failureGroups = from dg in desktopGroupsQuery
                                join fls in failuresGroupedByDesktopGroups on dg.Id equals fls.DesktopGroup.Id into groupsWithData
                                select new { dg, groupsWithData };
 
            // Groups with the most failures come first, and ties are ordered by name. Groups with
            // no failures take the count 0 and sort among the zero-count groups by name.
            return failureGroups.SelectMany(a => a.groupsWithData.DefaultIfEmpty(),
                                                    (a, failureJoined) => new { a, failureJoined })
                                .OrderByDescending(a => a.failureJoined == null ? 0 : a.failureJoined.Count)
                                .ThenBy(a => a.a.dg.Name)
                                .Select(a =>
                                                        new DesktopGroupBreakdown()
                                                            {
                                                                Count = a.failureJoined == null ? 0 : a.failureJoined.Count,
                                                                DesktopGroup = a.a.dg
                                                            });
        }
  
        /// <summary>
        /// Returns the average logon duration per bucket, each with a fixed-order breakdown of nine
        /// logon steps.
        /// </summary>
        public IEnumerable<LogOnDurationTrendItem> GetLogOnDurationDetails(DateTime from, DateTime to, TimeFilter timeFilter, bool useDayTimeFilter, Guid[] desktopGroups)
        {
            // The result stays an IQueryable, so each query built from it below runs against the
            // database separately.
            IQueryable<LogOnDurationDetailsBreakdown> logOnBreakdowns = GetLogOnBreakDownDetails(from, to, useDayTimeFilter || QueryHelper.TimeFilterUseDayFilter(timeFilter), desktopGroups);
            // Stays empty, never null, when neither the day flag nor the time filter selects a
            // granularity. The breakdown source above is built before the branch test, so it is
            // created even when the result stays empty.
            IEnumerable<LogOnDurationTrendItem> logOnDurationDetails = Enumerable.Empty<LogOnDurationTrendItem>();
            // This is the same day test whose result was passed to GetLogOnBreakDownDetails, so
            // the breakdown rows were fetched for the granularity this branch buckets by. The else
            // branch handles the non-day rows.
            if (useDayTimeFilter || QueryHelper.TimeFilterUseDayFilter(timeFilter))
            {
                // Each breakdown row is keyed by the start of its day and is not aggregated. These
                // rows supply the per-step durations joined onto each day below.
                var timedBreakdowns = logOnBreakdowns
                                              .Select(x =>
                                                      new LogOnDurationDetailsBreakdown()
                                                          {
                                                              Time = System.Data.Entity.DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, 0, 0, 0),
                                                              VmStart = x.VmStart,
                                                              Interactive = x.Interactive,
                                                              Hdx = x.Hdx,
                                                              Gpo = x.Gpo,
                                                              Authentication = x.Authentication,
                                                              Brokering = x.Brokering,
                                                              LogonScripts = x.LogonScripts,
                                                              ProfileLoad = x.ProfileLoad,
                                                              Duration = x.Duration,
                                                              LogOns = x.LogOns
                                                          }).AsEnumerable();

                // Only the minute, duration and logon count are pulled into memory, truncated to
                // the day and summed. The average is total duration over total logons.
                var durationGroups = from l in logOnBreakdowns
                                              .Select(x => new { x.Minute, x.Duration, x.LogOns }).AsEnumerable()
                                              .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, 0, 0, 0), x.Duration, x.LogOns })
                                  group l by l.Minute into durationGrouping
                                  select new
                                              {
                                                  // Time is the midnight key. Duration is the weighted
                                                  // mean, total Duration over total LogOns. Example:
                                                  // minute rows with Duration 200 and 100 and LogOns 3
                                                  // and 1 give 300 / 4 = 75. A day whose two sums are
                                                  // both 0 gives 0 / 0, which is NaN for a double and
                                                  // becomes null in the next step.
                                                  Time = durationGrouping.Key,
                                                  Duration = durationGrouping.Sum(u => u.Duration) / durationGrouping.Sum(u => u.LogOns),
                                              };

                // Each daily average is truncated toward zero, so 75.9 becomes 75, and NaN becomes
                // null. Sorting by Time before the group join puts the output in date order,
                // because the join keeps the outer order. timedBreakdowns is not aggregated, so a
                // day that matches several breakdown rows yields one output item per row, all with
                // the same Date and Duration. A day with no matching row gets null step durations.
                logOnDurationDetails = from lt in durationGroups.OrderBy(x => x.Time).Select(z => new LogOnDurationTrendItem
                                                                                                              {
                                                                                                                  Date = z.Time,
                                                                                                                  Duration = double.IsNaN(Math.Truncate(z.Duration)) ? null : Math.Truncate(z.Duration),
                                                                                                                  Breakdown = new Collection<LogOnStepItem>()
                                                                                                              })
                                       join sGroup in timedBreakdowns
                                       on (DateTime?)lt.Date equals sGroup.Time into aligned
                                       from sg in aligned.DefaultIfEmpty()
                                       select
                                           new LogOnDurationTrendItem
                                               {
                                                   // Date and Duration come from the averaged bucket.
                                                   // The nine steps are always listed in the same
                                                   // order, and the eight after the first copy the
                                                   // matched breakdown row's values unchanged, or null
                                                   // when no row matched. Example: a day with average
                                                   // 75 and a matched row with Brokering 10 lists 75
                                                   // first and 10 second.
                                                   Date = lt.Date,
                                                   Duration =  lt.Duration,
                                                   Breakdown = new Collection<LogOnStepItem>()
                                                                   {
                                                                    new LogOnStepItem()
                                                                        {
                                                                            // The first step carries the overall average
                                                                            // duration for the bucket, not a separate stage.
                                                                            LogOnStep = (int)LogOnStep.EndUserDeviceToObrotro,
                                                                            Duration = lt.Duration
                                                                        },

                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.BrokerageInfrastructure,
                                                                            Duration = sg == null ? null : sg.Brokering
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.WindowsBoot,
                                                                            Duration = sg == null ? null : sg.VmStart
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.HdxConnection,
                                                                            Duration = sg == null ? null : sg.Hdx
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.AuthenticationInteraction,
                                                                            Duration = sg == null ? null : sg.Authentication
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.GroupPolicyApplication,
                                                                            Duration = sg == null ? null : sg.Gpo
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.LogonScripts,
                                                                            Duration = sg == null ? null : sg.LogonScripts
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.WindowsProfile,
                                                                            Duration = sg == null ? null : sg.ProfileLoad
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.Interactive,
                                                                            Duration = sg == null ? null : sg.Interactive
                                                                        },
                                                                   }
                                                 };
            }
            else if (QueryHelper.TimeFilterUseHourFilter(timeFilter))
            {
                // Despite the hourly filter, buckets keep hour and minute, so there is one point
                // per minute. The key matches the minute bucketing used in durationGroups below.
                var timedBreakdowns = logOnBreakdowns
                                              .Select(x => new LogOnDurationDetailsBreakdown
                                              {
                                                  Time = System.Data.Entity.DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                                                  VmStart = x.VmStart,
                                                  Interactive = x.Interactive,
                                                  Hdx = x.Hdx,
                                                  Gpo = x.Gpo,
                                                  Authentication = x.Authentication,
                                                  Brokering = x.Brokering,
                                                  LogonScripts = x.LogonScripts,
                                                  ProfileLoad = x.ProfileLoad,
                                                  Duration = x.Duration,
                                                  LogOns = x.LogOns
                                              }).AsEnumerable();

                // The same weighted average as the day branch, taken per minute: summed duration
                // over summed logons.
                var durationGroups = from l in logOnBreakdowns
                                              .Select(x => new { x.Minute, x.Duration, x.LogOns }).AsEnumerable()
                                              .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.Duration, x.LogOns })
                                  group l by l.Minute into durationGrouping
                                  select new
                                  {
                                      // The minute key is a DateTime with the seconds zeroed.
                                      // Duration is the same weighted mean as in the day branch.
                                      // Example: rows at 10:15 with Duration 90 and 30 and LogOns
                                      // 2 and 2 give 120 / 4 = 30. A minute whose sums are both 0
                                      // gives NaN, which becomes null in the next step.
                                      Time = durationGrouping.Key,
                                      Duration = durationGrouping.Sum(u => u.Duration) / durationGrouping.Sum(u => u.LogOns),
                                  };

                // Uses the same ordering, truncation, NaN handling and left join as the day
                // branch. A match needs the CreateDateTime key of timedBreakdowns and this
                // DateTime key to carry the same fields, and both use year, month, day, hour and
                // minute. Example: the 10:15 bucket matches breakdown rows whose Minute falls
                // anywhere from 10:15:00 to 10:15:59.
                logOnDurationDetails = from lt in durationGroups.OrderBy(x => x.Time).Select(z => new LogOnDurationTrendItem
                                                                                                                    {
                                                                                                                        Date = z.Time,
                                                                                                                        Duration = double.IsNaN(Math.Truncate(z.Duration)) ? null : Math.Truncate(z.Duration),
                                                                                                                        Breakdown = new Collection<LogOnStepItem>()
                                                                                                                    })
                                       join sGroup in timedBreakdowns
                                       on (DateTime?)lt.Date equals sGroup.Time into aligned
                                       from sg in aligned.DefaultIfEmpty()
                                       select
                                           new LogOnDurationTrendItem
                                               {
                                                   // The nine steps keep the same order as in the day
                                                   // branch, so the step order does not depend on which
                                                   // granularity was chosen. Example: a minute
                                                   // averaging 30 with a matched Hdx of 4 lists 30
                                                   // first and 4 fourth.
                                                   Date = lt.Date,
                                                   Duration = lt.Duration,
                                                   Breakdown = new Collection<LogOnStepItem>()
                                                                   {
                                                                    new LogOnStepItem()
                                                                        {
                                                                            // Only this first step takes its value from the
                                                                            // averaged minute bucket. The eight steps after it
                                                                            // come from the matched breakdown row, or are null
                                                                            // when none matched.
                                                                            LogOnStep = (int)LogOnStep.EndUserDeviceToObrotro,
                                                                            Duration = lt.Duration
                                                                        },

                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.BrokerageInfrastructure,
                                                                            Duration = sg == null ? null : sg.Brokering
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.WindowsBoot,
                                                                            Duration = sg == null ? null : sg.VmStart
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.HdxConnection,
                                                                            Duration = sg == null ? null : sg.Hdx
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.AuthenticationInteraction,
                                                                            Duration = sg == null ? null : sg.Authentication
                                                                        },
                                                                         new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.GroupPolicyApplication,
                                                                            Duration = sg == null ? null : sg.Gpo
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.LogonScripts,
                                                                            Duration = sg == null ? null : sg.LogonScripts
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.WindowsProfile,
                                                                            Duration = sg == null ? null : sg.ProfileLoad
                                                                        },
                                                                        new LogOnStepItem()
                                                                        {
                                                                            LogOnStep = (int)LogOnStep.Interactive,
                                                                            Duration = sg == null ? null : sg.Interactive
                                                                        },
                                                                   }
                                                 };
            }

            // The result is a deferred in-memory query over database queries, so each enumeration
            // runs the breakdown queries again. When neither test passed, it is the empty
            // sequence, although GetLogOnBreakDownDetails was still called above.
            return logOnDurationDetails;
        }

        /// <summary>
        /// The day path asks GetLogOnBreakDownDetails for day-level data (true), and the hour path
        /// asks for the other form (false). When neither filter test holds, the result is empty.
        /// </summary>
        public IEnumerable<TrendItem> GetLogOnCountDetails(DateTime from, DateTime to, TimeFilter timeFilter, Guid[] desktopGroups)
        {
            // Empty, never null, when timeFilter passes neither the day test nor the hour test.
            IEnumerable<TrendItem> trendItems = Enumerable.Empty<TrendItem>();

            // Unlike GetLogOnDurationDetails, there is no separate day flag, and only timeFilter
            // picks the branch. A filter that passes both tests gets day buckets, because the day
            // test comes first.
            if (QueryHelper.TimeFilterUseDayFilter(timeFilter))
            {
                // Counts are summed per calendar day in memory, after truncating each minute to
                // midnight.
                trendItems  = from l in GetLogOnBreakDownDetails(@from, to, true, desktopGroups)
                                              .Select(x => new { x.Minute, x.LogOnCount }).AsEnumerable()
                                              .Select(x =>
                                                      new
                                                          {
                                                              Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, 0, 0, 0),
                                                              x.LogOnCount
                                                          })
                    group l by l.Minute into countGrouping
                    select new TrendItem
                    {
                        // Example: rows at 08:01 with LogOnCount 2 and at 19:30 with LogOnCount 3
                        // on one day give a single item at that day's midnight with Value 5. This
                        // method sums LogOnCount, whereas the duration methods sum LogOns. The
                        // day-level rows requested with true are still regrouped here by calendar
                        // day.
                        Date = countGrouping.Key,
                        Value = countGrouping.Sum(u => (double?)u.LogOnCount)
                    };
            }
            else if (QueryHelper.TimeFilterUseHourFilter(timeFilter))
            {
                // Counts are summed per minute, with seconds dropped, in memory.
                trendItems = from l in GetLogOnBreakDownDetails(@from, to, false, desktopGroups)
                                              .Select(x => new { x.Minute, x.LogOnCount }).AsEnumerable()
                                              .Select(x =>
                                                      new
                                                          {
                                                              Minute =
                                                          new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                                                              x.LogOnCount
                                                          })
                             group l by l.Minute into countGrouping
                             select new TrendItem
                             {
                                 // Example: rows at 10:15:05 and 10:15:40 with counts 1 and 2
                                 // merge into one item at 10:15:00 with Value 3. No ordering is
                                 // applied, so items come out in the order in which their groups
                                 // first appear.
                                 Date = countGrouping.Key,
                                 Value = countGrouping.Sum(u => (double?)u.LogOnCount)
                             };
            }

            // When a branch ran, this is a deferred query, and each enumeration runs the breakdown
            // query again and regroups in memory. An unmatched timeFilter returns no items even
            // when breakdown rows exist.
            return trendItems;
        }

        /// <summary>
        /// This builds hour-of-day and day-of-week logon breakdowns from the same detail rows and
        /// returns both in one list. The details always use the non-day path of
        /// GetLogOnBreakDownDetails.
        /// </summary>
        public IEnumerable<GroupedLogOnDurationTrendItem> GetBreakdownGroupedByDayOfWeek(DateTime from, DateTime to, Guid[] desktopGroups)
        {
            // Rows are bucketed to the minute, with seconds dropped, and then summed per minute in
            // memory. Each step total is a sum, not an average.
            var details = from l in GetLogOnBreakDownDetails(@from, to, false, desktopGroups)
                                              .Select(x => new 
                                              {
                                                  Time = System.Data.Entity.DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                                                  x.VmStart,
                                                  x.Interactive,
                                                  x.Hdx,
                                                  x.Gpo,
                                                  x.Authentication,
                                                  x.Brokering,
                                                  x.LogonScripts,
                                                  x.ProfileLoad,
                                                  x.Duration,
                                                  x.LogOns
                                              }).AsEnumerable()
                              group l by l.Time into hourGrouping
                              select new 
                                  {
                                      // SummaryDate is nullable because it comes from
                                      // CreateDateTime, and the hour rollup below unwraps it with
                                      // .Value. Example: two rows at 09:30 with Duration 40 and 60
                                      // give TotalDuration 100. The step sums run in LINQ to
                                      // Objects, which skips nulls, so a minute where a step is
                                      // null on every row reports 0 for that step instead of null.
                                      SummaryDate = hourGrouping.Key,
                                      TotalDuration = hourGrouping.Sum(x => x.Duration),
                                      TotalLogOnCount = hourGrouping.Sum(x => x.LogOns),
                                      BrokeringDuration = hourGrouping.Sum(set => set.Brokering),
                                      VMStartDuration = hourGrouping.Sum(set => set.VmStart),
                                      HdxDuration = hourGrouping.Sum(set => set.Hdx),
                                      AuthenticationDuration = hourGrouping.Sum(set => set.Authentication),
                                      GpoDuration = hourGrouping.Sum(set => set.Gpo),
                                      LogOnScriptsDuration = hourGrouping.Sum(set => set.LogonScripts),
                                      ProfileLoadDuration = hourGrouping.Sum(set => set.ProfileLoad),
                                      InteractiveDuration = hourGrouping.Sum(set => set.Interactive)
                                  };

            // Minute buckets are rolled up to the hour. TotalDuration is the mean of the
            // per-minute totals, while the count and step durations are sums.
            var breakdownGroupedByHour = from d in details
                      group d by new DateTime(d.SummaryDate.Value.Year, d.SummaryDate.Value.Month, d.SummaryDate.Value.Day, d.SummaryDate.Value.Hour, 0, 0)
                      into hourLogons
                      select new
                                 {
                                     // Example: minute rows in the 09:00 hour with TotalDuration
                                     // 100 and 50 give TotalDuration 75, while their logon counts
                                     // 4 and 2 give TotalLogOnCount 6. Each step duration is the
                                     // sum of the minute sums. The key drops the minute, so all
                                     // minute rows of one hour on one date share it, and the same
                                     // hour on another date is a separate row.
                                     SummaryDate = hourLogons.Key,
                                     TotalDuration = hourLogons.Average(set => set.TotalDuration),
                                     TotalLogOnCount = hourLogons.Sum(set => set.TotalLogOnCount),
                                     BrokeringDuration = hourLogons.Sum(set => set.BrokeringDuration),
                                     VMStartDuration = hourLogons.Sum(set => set.VMStartDuration),
                                     HdxDuration = hourLogons.Sum(set => set.HdxDuration),
                                     AuthenticationDuration = hourLogons.Sum(set => set.AuthenticationDuration),
                                     GpoDuration = hourLogons.Sum(set => set.GpoDuration),
                                     LogOnScriptsDuration = hourLogons.Sum(set => set.LogOnScriptsDuration),
                                     ProfileLoadDuration = hourLogons.Sum(set => set.ProfileLoadDuration),
                                     InteractiveDuration = hourLogons.Sum(set => set.InteractiveDuration)
                                 };

            // Each hourly row is left-joined to the minute row that falls exactly on the hour.
            // When such a row exists, its values replace the hourly figures. When none exists, the
            // hourly duration and count are kept and every step duration is null.
            var hoursWithItems = from l in breakdownGroupedByHour
                                 join d in details
                                 on (DateTime?)l.SummaryDate equals d.SummaryDate into yGroup
                                 from ys in yGroup.DefaultIfEmpty()
                                 select new
                                 {
                                     // Example: if the 09:00 hour has minute rows at 09:00 and
                                     // 09:30, every field comes from the 09:00 row alone, and the
                                     // 09:30 row is ignored. If its rows are only at 09:15 and
                                     // 09:30, the hour keeps its mean TotalDuration and summed
                                     // count, and all eight step durations are null.
                                     SummaryDate = l.SummaryDate,
                                     TotalDuration = ys == null ? l.TotalDuration : ys.TotalDuration,
                                     TotalLogOnCount = ys == null ? l.TotalLogOnCount : ys.TotalLogOnCount,
                                     BrokeringDuration = ys == null ? null : ys.BrokeringDuration,
                                     VMStartDuration = ys == null ? null : ys.VMStartDuration,
                                     HdxDuration = ys == null ? null : ys.HdxDuration,
                                     AuthenticationDuration = ys == null ? null : ys.AuthenticationDuration,
                                     GpoDuration = ys == null ? null : ys.GpoDuration,
                                     LogOnScriptsDuration = ys == null ? null : ys.LogOnScriptsDuration,
                                     ProfileLoadDuration = ys == null ? null : ys.ProfileLoadDuration,
                                     InteractiveDuration = ys == null ? null : ys.InteractiveDuration
                                 };

            // GroupByDate is the hour of day, 0 to 23, so readings from different dates at the
            // same hour become separate items with the same key.
            var hourItems = hoursWithItems.Select(hwf => new GroupedLogOnDurationTrendItem
                                                                   {
                                                                       GroupByDate = hwf.SummaryDate.Hour,
                                                                       Value = hwf.TotalLogOnCount,
                                                                       Breakdown = new ObservableCollection<LogOnStepItem>()
                                                                         {
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.EndUserDeviceToObrotro, Duration = hwf.TotalDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.BrokerageInfrastructure, Duration = hwf.BrokeringDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.WindowsBoot, Duration = hwf.VMStartDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.HdxConnection, Duration = hwf.HdxDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.AuthenticationInteraction, Duration = hwf.AuthenticationDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.GroupPolicyApplication, Duration = hwf.GpoDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.LogonScripts, Duration = hwf.LogOnScriptsDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.WindowsProfile, Duration = hwf.ProfileLoadDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.Interactive, Duration = hwf.InteractiveDuration },
                                                                         }
                                                                   });

            // The join against the fixed hour list makes every hour present. An hour with no data
            // gets a null Value and an empty breakdown.
            var hourJoined = from h in QueryHelper.GetHourList()
                             join hwf in hourItems on h equals hwf.GroupByDate into hourJoin
                             select new { h, hourJoin };

            // For each hour in the list, the left join yields one item per matching hourly row, or
            // a single placeholder when none match. Example: hour 3 with no data gives one item
            // with GroupByDate 3, Value null and an empty Breakdown, while hour 9 seen on two
            // dates gives two items with GroupByDate 9. Placeholders get a plain Collection for
            // Breakdown, and matched items keep their ObservableCollection.
            var groupedBreakdown = hourJoined.SelectMany(a => a.hourJoin.DefaultIfEmpty(),
                                                    (a, hj) => new GroupedLogOnDurationTrendItem
                                                                   {
                                                                       GroupByDate = a.h,
                                                                       Value = hj == null ? null : hj.Value,
                                                                       Breakdown = hj == null ? new Collection<LogOnStepItem>() : hj.Breakdown
                                                                   });

            // Day-of-week totals are built from the joined hourly rows, so hours without an
            // on-the-hour minute row contribute null step durations, which Sum skips.
            var groupedByDayOfWeek = from d in hoursWithItems
                                     group d by d.SummaryDate.DayOfWeek
                                         into dGroup
                                         select new
                                                    {
                                                        // The totals span every hourly row whose date falls
                                                        // on that weekday across the whole range.
                                                        // TotalDuration sums the per-hour figures, so two
                                                        // Mondays with hourly durations 75 and 25 give 100,
                                                        // not their mean. Hours without an on-the-hour
                                                        // minute row still add their TotalDuration and
                                                        // count.
                                                        Key = dGroup.Key,
                                                        TotalDuration = dGroup.Sum(set => set.TotalDuration),
                                                        TotalLogOnCount = dGroup.Sum(set => set.TotalLogOnCount),
                                                        BrokeringDuration = dGroup.Sum(set => set.BrokeringDuration),
                                                        VMStartDuration = dGroup.Sum(set => set.VMStartDuration),
                                                        HdxDuration = dGroup.Sum(set => set.HdxDuration),
                                                        GpoDuration = dGroup.Sum(set => set.GpoDuration),
                                                        LogOnScriptsDuration = dGroup.Sum(set => set.LogOnScriptsDuration),
                                                        ProfileLoadDuration = dGroup.Sum(set => set.ProfileLoadDuration),
                                                        InteractiveDuration = dGroup.Sum(set => set.InteractiveDuration),
                                                        AuthenticationDuration = dGroup.Sum(set => set.AuthenticationDuration),
                                                    };

            // Each element of the list from GetDayOfWeekList is compared with the DayOfWeek keys
            // of groupedByDayOfWeek, and a day on which no hour in the range fell gets an empty
            // match set. groupedByDayOfWeek has one row per DayOfWeek, so each element of that
            // list yields exactly one item below.
            var dayOfWeekJoined = from h in QueryHelper.GetDayOfWeekList()
                             join dofw in groupedByDayOfWeek on h equals dofw.Key into dayOfWeekJoin
                             select new { h, dayOfWeekJoin };

            // GroupByDate holds the DayOfWeek value, from 0 for Sunday to 6 for Saturday. For a
            // day with no data, Value and the overall duration are null, but every step duration
            // is 0.
            var groupedDayOfWeekData = dayOfWeekJoined.SelectMany(a => a.dayOfWeekJoin.DefaultIfEmpty(), (a, dgs) => new GroupedLogOnDurationTrendItem
            {
                GroupByDate = (int)a.h,
                Value = dgs == null ? null : dgs.TotalLogOnCount,
                Breakdown = new ObservableCollection<LogOnStepItem>()
                                                                         {
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.EndUserDeviceToObrotro, Duration = dgs == null ? null : dgs.TotalDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.BrokerageInfrastructure, Duration = dgs == null ? 0 : dgs.BrokeringDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.WindowsBoot, Duration = dgs == null ? 0 : dgs.VMStartDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.HdxConnection, Duration = dgs == null ? 0 : dgs.HdxDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.AuthenticationInteraction, Duration = dgs == null ? 0 : dgs.AuthenticationDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.GroupPolicyApplication, Duration = dgs == null ? 0 : dgs.GpoDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.LogonScripts, Duration = dgs == null ? 0 : dgs.LogOnScriptsDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.WindowsProfile, Duration = dgs == null ? 0 : dgs.ProfileLoadDuration },
                                                                             new LogOnStepItem() { LogOnStep = (int)LogOnStep.Interactive, Duration = dgs == null ? 0 : dgs.InteractiveDuration },
                                                                         }
            });

            // The hour-of-day items and the day-of-week items share one list. Keys 0 to 6 occur in
            // both sets. ToList runs the whole pipeline once, so callers do not re-query on each
            // enumeration.
            return groupedBreakdown.Union(groupedDayOfWeekData).ToList();
        }
    }
}
