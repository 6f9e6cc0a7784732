/*
 * Builds time-bucketed trend series and top-N summaries from monitoring data: ICA connections,
 * application usages, desktop groups with their tags, and hosting machines. The trend methods
 * first map each qualifying record's timestamp to a bucket key. They then reduce the records under
 * each key to a count, a largest count or a largest duration, and return TrendItem points sorted
 * by date. GetSessionStartRate and GetPeakConcurrentApplicationInstances pick the granularity
 * method from how long the filter range is. The per-day summary methods key records by the
 * midnight that ends their day, group within each day by desktop group or machine, and keep the
 * highest-ranked entries. Every query method opens its own session from CreateSession in a using
 * block and loads its rows before that session is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.V2
{
    using Obrotro.Monitor.Model.V2;
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Chooses the bucket size from how far To lies past From, then passes the same filter and
        /// interval to one of the three session-start queries. The tests run from the widest span
        /// to the narrowest: over 1439 days goes to minutes, over 59 days to hours, over 29 days to
        /// days, and anything shorter falls back to minutes. For example, a 45-day span fails the
        /// first two tests and passes From.AddDays(29) &lt; To, so it gets day buckets.
        /// </summary>
        public IList<TrendItem> GetSessionStartRate(Filter filter, int interval)
        {
            DateTime endDate = filter.To;

            if (filter.From.AddDays((60 * 24) - 1) < endDate)
                return this.GetMinutesGranularity(filter, interval);
            else if (filter.From.AddDays(60 - 1) < endDate)
                return this.GetHoursGranularity(filter, interval);
            else if (filter.From.AddDays(30 - 1) < endDate)
                return this.GetDaysGranularity(filter, interval);
            else
                return this.GetMinutesGranularity(filter, interval);
        }

        /// <summary>
        /// Returns one point per minute-aligned bucket, valued by the number of distinct connection
        /// ids counted in it. The keys reaching the final GroupBy are already unique and contain no
        /// seconds. Rebuilding them without seconds and taking Max over each one-element group
        /// therefore leaves both date and count unchanged, and the result is sorted by date.
        /// </summary>
        public IList<TrendItem> GetMinutesGranularity(Filter filter, int interval)
        {
            // From and To are used as given, with no UTC conversion, unlike the application-usage
            // methods further down.
            DateTime start = filter.From;
            DateTime end = filter.To;


            // The first query keys each ICA connection that started strictly between From and To.
            // The key is its midnight plus the whole minutes since midnight, rounded down to a
            // multiple of interval. With interval 15, a start at 10:37 is 637 minutes past
            // midnight, 637 / 15 = 42 in integer division, and 42 * 15 = 630, so the key is 10:30.
            // Distinct leaves one key per bucket, and a zero interval makes this a division by
            // zero.
            using (var session = CreateSession())
            {
                // Session start for each session mapped to interval
                IEnumerable<DateTime> sessionINIntervals = (from c in session.Connections
                                                            where c.StartDate > start && c.StartDate < end && c.ConnectionTypeName == "ICA"
                                                            select DbFunctions.AddMinutes(System.Data.Entity.DbFunctions.TruncateTime(c.StartDate),
                                                                (DbFunctions.DiffMinutes(System.Data.Entity.DbFunctions.TruncateTime(c.StartDate), c.StartDate) / interval) * interval).
                                                            Value).Distinct();

                
                // For each unique interval count number of sessions started
                var sessionSummary = (from Time in sessionINIntervals
                                      from connection in session.Connections
                                      where connection.StartDate != null &&
                                            connection.StartDate >= Time &&
                                            connection.StartDate < Time.AddMinutes(interval) &&
                                            connection.ConnectionTypeName == "ICA" && connection.RemoteHostingMachine != null
                                      group connection.Id by Time into timeGroup
                                      select new
                                      {
                                          // sessionINIntervals is typed as IEnumerable<DateTime>,
                                          // so the query that consumes it runs with LINQ to
                                          // Objects and enumerates Connections again for every
                                          // key. It keeps connections starting in [key, key +
                                          // interval minutes) that are ICA and have a hosting
                                          // machine. The window is not clipped to the filter, so
                                          // with From at 10:40 the 10:30 bucket still counts a
                                          // 10:31 start. A key whose connections all lack a
                                          // hosting machine yields no group and no point.
                                          Minute = timeGroup.Key,
                                          Count = timeGroup.Distinct().Count()
                                      })
                    .Select(x => new
                    {
                        Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.
                                              Minute.Day, x.Minute.Hour,
                                              x.Minute.Minute, 0),
                        x.Count
                    }).ToList();

                // Group by Peak Concurrent Applications Instance
                return sessionSummary.GroupBy(peakConcurrentApplicationsInstances => peakConcurrentApplicationsInstances.Minute)
                    .Select(sessionCountGroup => new TrendItem
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.Max(sc => sc.Count)
                    }).OrderBy(item => item.Date).ToList();
            }
        }

        /// <summary>
        /// Same flow as the minute version, but the key is the start hour rounded down to a
        /// multiple of interval, and the range check spans interval hours from the key.
        /// </summary>
        public IList<TrendItem> GetHoursGranularity(Filter filter, int interval)
        {
            var start = filter.From;
            var end = filter.To;

            // Hour keys are the midnight of the start plus the hours since midnight, rounded down
            // to a multiple of interval. With interval 4, a start at 10:37 gives DiffHours 10, 10
            // / 4 = 2 and 2 * 4 = 8, so the key is 08:00 and the bucket covers 08:00 up to but not
            // including 12:00. The counting query below runs in memory, and a null StartDate fails
            // the lifted comparisons, so such rows drop out without an explicit null test.
            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval
                IEnumerable<DateTime> sessionINIntervals = (from c in session.Connections
                                                            where c.StartDate > start && c.StartDate < end && c.ConnectionTypeName == "ICA"
                                                            select DbFunctions.AddHours(System.Data.Entity.DbFunctions.TruncateTime(c.StartDate),
                                                                (DbFunctions.DiffHours(System.Data.Entity.DbFunctions.TruncateTime(c.StartDate), c.StartDate) / interval) * interval).
                                                            Value).Distinct();

                // For each unique interval count number of sessions started
                var sessionSummary = (from Time in sessionINIntervals
                                      from connection in session.Connections
                                      where
                                          connection.StartDate >= Time &&
                                          connection.StartDate < Time.AddHours(interval) &&
                                          connection.ConnectionTypeName == "ICA" &&
                                          connection.RemoteHostingMachine != null
                                      group connection.Id by Time into timeGroup
                                      select new
                                      {
                                          // The key is the start of the hour bucket. The DateTime
                                          // rebuild below only clears seconds.
                                          Minute = timeGroup.Key,
                                          Count = timeGroup.Distinct().Count()
                                      })
                    .Select(x => new
                    {
                        Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour,
                            x.Minute.Minute, 0),
                        x.Count
                    }).ToList();

                // Group by Peak Concurrent Applications Instance
                return sessionSummary.GroupBy(peakConcurrentApplicationsInstances => peakConcurrentApplicationsInstances.Minute)
                    .Select(sessionCountGroup => new TrendItem
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.Max(sc => sc.Count)
                    }).OrderBy(item => item.Date).ToList();
            }
        }

        /// <summary>
        /// Same flow as the hour version, with the bucket window spanning interval days from
        /// the truncated key.
        /// </summary>
        public IList<TrendItem> GetDaysGranularity(Filter filter, int interval)
        {
            var start = filter.From;
            var end = filter.To;

            // Adding 1 - 1 days leaves the start unchanged, so each key is just the midnight of a
            // connection's start date. interval does not space the keys; it only sets how many
            // days the counting window below spans from each midnight.
            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval
                IEnumerable<DateTime> sessionINIntervals = (from c in session.Connections
                                                            where c.StartDate > start && c.StartDate < end && c.ConnectionTypeName == "ICA"
                                                            select System.Data.Entity.DbFunctions.TruncateTime(DbFunctions.AddDays(c.StartDate, 1 - 1)).
                                                            Value).Distinct();
                
                // For each unique interval count number of sessions started
                var sessionSummary = (from Time in sessionINIntervals
                                      from connection in session.Connections
                                      where
                                          connection.StartDate >= Time &&
                                          connection.StartDate < Time.AddDays(interval) &&
                                          connection.ConnectionTypeName == "ICA" &&
                                          connection.RemoteHostingMachine != null
                                      group connection.Id by Time into timeGroup
                                      select new
                                      {
                                          // Day keys are midnights, so the rebuild that clears
                                          // seconds and the Max over one-element groups keep the
                                          // date and the distinct-id count as they are.
                                          Minute = timeGroup.Key,
                                          Count = timeGroup.Distinct().Count()
                                      })
                    .Select(x => new
                    {
                        Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour,
                            x.Minute.Minute, 0),
                        x.Count
                    }).ToList();

                // Group by Peak Concurrent Applications Instance
                return sessionSummary.GroupBy(peakConcurrentApplicationsInstances => peakConcurrentApplicationsInstances.Minute)
                    .Select(appInstanceCountGroup => new TrendItem
                    {
                        Date = appInstanceCountGroup.Key,
                        Value = appInstanceCountGroup.Max(sc => sc.Count)
                    }).OrderBy(item => item.Date).ToList();
            }
        }

        /// <summary>
        /// Counts application instances per bucket, then gives each interval returned by
        /// GetIntervals the largest count that falls inside it. The filter bounds are converted
        /// to UTC before comparing with ApplicationStartDate.
        /// </summary>
        public IEnumerable<TrendItem> GetApplicationInstanceStartRate(Filter filter, int interval)
        {
            var start = filter.From.ToUniversalTime();
            var end = filter.To.ToUniversalTime();

            using (var session = CreateSession())
            {

                //Number of applications instances started for each session mapped to interval
                var applicationInstanceIntervals = from ac in
                                                       (from a in session.ApplicationUsages
                                                        where a.ApplicationStartDate != null
                                                        && a.ApplicationStartDate >= start && a.ApplicationStartDate <= end
                                                        select new
                                                        {
                                                            // Each usage's key is the midnight reached after
                                                            // moving its start forward by interval - 1 minutes.
                                                            // With interval 15, a start at 23:50 moves to 00:04
                                                            // and keys to the next day's midnight, while 10:37
                                                            // keys to its own midnight. Usages are then grouped
                                                            // and counted per key.
                                                            IntervalAsDate =
                                                        System.Data.Entity.DbFunctions.TruncateTime(
                                                            DbFunctions.AddMinutes(a.ApplicationStartDate, interval - 1)).
                                                            Value
                                                        })
                                                   group ac by new { ac.IntervalAsDate }
                                                       into appInstance
                                                   select new
                                                   {
                                                       Interval = appInstance.Key.IntervalAsDate,
                                                       ApplicationInstanceCount = appInstance.Count()
                                                   };

                //For each unique interval count number of sessions started
                var applicationInstanceSummary = (from appInst in
                                                      (from Time in applicationInstanceIntervals
                                                       from application in session.ApplicationUsages
                                                       where
                                                           application.ApplicationStartDate != null &&
                                                           application.ApplicationStartDate >= Time.Interval &&
                                                           application.ApplicationStartDate <=
                                                           DbFunctions.AddMinutes(Time.Interval, interval - 1).Value
                                                       select application).Distinct()
                                                  group appInst by new { appInst.ApplicationStartDate }
                                                      into g
                                                      select new
                                                        {
                                                          // For each key, this gathers the usages starting
                                                          // from the key through interval - 1 minutes after
                                                          // it, with both ends included. Keys are midnights,
                                                          // so for interval 15 that covers 00:00 to 00:14 of
                                                          // the keyed day. Distinct drops a usage matched by
                                                          // more than one key, and grouping by the exact start
                                                          // timestamp makes Count the number of usages that
                                                          // share one start instant. The chain stays an entity
                                                          // query until enumerated.
                                                          Time = g.Key.ApplicationStartDate,
                                                          Count = g.Count(),
                                                      }).Select(x => new
                                                        {
                                                          x.Time,
                                                          x.Count,
                                                      });

                //get a range of filter with the given interval
                var range = GetIntervals(filter, interval);

                // Each interval from the range pairs with the counts whose start date (UTC) falls
                // inside it, so the Max below gives each interval its own largest count.
                var summaryIntervals = (from t in range
                                        from appInstSummary in applicationInstanceSummary
                                        where appInstSummary.Time >= t.ToUniversalTime() && appInstSummary.Time < t.AddMinutes(interval).ToUniversalTime()
                                        select new 
                                        {
                                            // Minute keeps the interval start exactly as
                                            // GetIntervals returned it, while the comparison uses
                                            // its UTC form. The output dates therefore stay in the
                                            // same time basis as the filter, and only the matching
                                            // is done in UTC.
                                            Minute = t,
                                            Count = appInstSummary.Count,
                                        }).Distinct();

                // Group by Peak Concurrent Applications Instance
                var results = summaryIntervals.GroupBy(applicationInstanceCount => applicationInstanceCount.Minute)
                    .Select(applicationInstanceGroup => new TrendItem
                    {
                        Date = applicationInstanceGroup.Key,
                        Value = applicationInstanceGroup.Max(sc => sc.Count)
                    }).OrderBy(item => item.Date);

                // ToList forces the range pairing, the usage queries and the grouping to run
                // before the using block disposes the session. An interval with no matching start
                // timestamp produces no point at all rather than a zero.
                return results.ToList();
            }

        }

        /// <summary>
        /// Uses the same span thresholds as GetSessionStartRate to choose among the three
        /// application-usage granularity methods, passing filter and interval through unchanged.
        /// </summary>
        public IEnumerable<TrendItem> GetPeakConcurrentApplicationInstances(Filter filter, int interval)
        {
            DateTime endDate = filter.To;

            if (filter.From.AddDays((60 * 24) - 1) < endDate)
            {
                return this.GetApplicationsMinutesGranularity(filter, interval);
            }
            else if (filter.From.AddDays(60 - 1) < endDate)
            {
                return this.GetApplicationsHoursGranularity(filter, interval);
            }
            else if (filter.From.AddDays(30 - 1) < endDate)
            {
                return this.GetApplicationsDaysGranularity(filter, interval);
            }

            // Reached when To is no later than From.AddDays(29), so short spans use minute
            // granularity. Spans over 1439 days also reach the minute method, through the first
            // test.
            return this.GetApplicationsMinutesGranularity(filter, interval);
    }

        /// <summary>
        /// Returns one trend point per interval bucket inside the UTC-converted filter, keyed as
        /// the inner query keys them: the start date shifted by interval - 1 minutes and
        /// truncated to midnight. The count is the number of usages in that bucket.
        /// </summary>
        public IEnumerable<TrendItem> GetApplicationsMinutesGranularity(Filter filter, int interval)
        {
            DateTime start = filter.From.ToUniversalTime();
            DateTime end = filter.To.ToUniversalTime();

            // The inner query gives, for every application with at least one dated usage, the
            // latest of its usages' shifted and truncated dates, and Distinct turns these into a
            // set of rows. Each usage whose UTC start lies within [start, end] is paired with
            // every row of that set, and the outer Distinct folds those repeats back to one row
            // per usage. If no application has a dated usage, the inner set is empty and so is the
            // result.
            using (var session = CreateSession())
            {
                //Applications Instance for each session mapped to interval
                var appInstanceIntervals = (from Time in
                                                 (from application in session.Applications
                                                  where application.ApplicationUsages.Any(x => x.ApplicationStartDate != null)
                                                  let ApplicationUsage = application.ApplicationUsages.Where(x => x.ApplicationStartDate != null).
                                                  Select(x => DbFunctions.
                                                      TruncateTime(DbFunctions.AddMinutes(x.ApplicationStartDate.Value, interval - 1))).
                                                      OrderByDescending(x => x).FirstOrDefault()
                                                  select new { Time = ApplicationUsage }).Distinct()
                                            from appInstance in session.ApplicationUsages
                                            where
                                                appInstance.ApplicationStartDate != null &&
                                                appInstance.ApplicationStartDate >= start && appInstance.ApplicationStartDate <= end
                                            select appInstance)
                    .Distinct().Select(x => x).ToList();

                // ToList above has already loaded the usages, so this grouping runs in memory. The
                // key is the start moved forward by interval - 1 minutes and cut to its date. With
                // interval 15, a start at 23:50 lands on 00:04 and counts toward the next day,
                // while 23:40 lands on 23:54 and stays on its own day. Start dates are non-null
                // here, so Key.Value always holds a date, and the ordered result is evaluated from
                // the list when enumerated.
                return appInstanceIntervals.GroupBy(peakConcurrentApplicationInstances => peakConcurrentApplicationInstances.ApplicationStartDate?.AddMinutes(interval - 1).Date)
                    .Select(appInstanceCountGroup => new TrendItem
                    {
                        Date = appInstanceCountGroup.Key.Value,
                        Value = appInstanceCountGroup.Count()
                    }).OrderBy(item => item.Date);
            }

        }

        /// <summary>
        /// Hour counterpart of GetApplicationsMinutesGranularity. Usage selection within the UTC
        /// bounds is the same, but the rows stay an entity query and are grouped on the server by
        /// the start moved forward interval - 1 hours and truncated to midnight.
        /// </summary>
        public IEnumerable<TrendItem> GetApplicationsHoursGranularity(Filter filter, int interval)
        {
            var start = filter.From.ToUniversalTime();
            var end = filter.To.ToUniversalTime();

            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval
                var appInstanceIntervals = (from Time in
                                                 (from application in session.Applications
                                                  where application.ApplicationUsages.Any(x => x.ApplicationStartDate != null)
                                                  let ApplicationUsage = application.ApplicationUsages.Where(x => x.ApplicationStartDate != null).
                                                  Select(x => DbFunctions.
                                                      TruncateTime(DbFunctions.AddHours(x.ApplicationStartDate.Value, interval - 1))).
                                                      OrderByDescending(x => x).FirstOrDefault()
                                                  select new { Time = ApplicationUsage }).Distinct()
                                            from appInstance in session.ApplicationUsages
                                            where
                                                appInstance.ApplicationStartDate != null &&
                                                appInstance.ApplicationStartDate >= start && appInstance.ApplicationStartDate <= end
                                            select appInstance)
                    .Distinct().Select(x => x);

                // With interval 6 the shift is five hours: a start at 18:59 moves to 23:59 and
                // keeps its day, while 19:00 moves to 00:00 and counts toward the next day. Each
                // point's value is the number of usages under that date, and ToList runs the query
                // before the session closes.
                return appInstanceIntervals.GroupBy(peakConcurrentApplicationInstances => DbFunctions.TruncateTime(DbFunctions.AddHours(peakConcurrentApplicationInstances.ApplicationStartDate, interval - 1)))
                    .Select(appInstanceCountGroup => new TrendItem
                    {
                        Date = appInstanceCountGroup.Key.Value,
                        Value = appInstanceCountGroup.Count()
                    }).OrderBy(item => item.Date).ToList();
            }

        }

        /// <summary>
        /// Day counterpart of the hour method, grouping on the server by the start moved forward
        /// interval - 1 days and truncated to midnight.
        /// </summary>
        public IEnumerable<TrendItem> GetApplicationsDaysGranularity(Filter filter, int interval)
        {
            var start = filter.From.ToUniversalTime();
            var end = filter.To.ToUniversalTime();

            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval
                var appInstanceIntervals = (from Time in
                                                 (from application in session.Applications
                                                  where application.ApplicationUsages.Any(x => x.ApplicationStartDate != null)
                                                  let ApplicationUsage = application.ApplicationUsages.Where(x => x.ApplicationStartDate != null).
                                                  Select(x => DbFunctions.
                                                      TruncateTime(DbFunctions.AddDays(x.ApplicationStartDate.Value, interval - 1))).
                                                      OrderByDescending(x => x).FirstOrDefault()
                                                  select new { Time= ApplicationUsage}).Distinct()
                                            from appInstance in session.ApplicationUsages
                                            where appInstance.ApplicationStartDate != null &&
                                            appInstance.ApplicationStartDate >= start && appInstance.ApplicationStartDate <= end
                                            select appInstance)
                    .Distinct().Select(x => x);

                // With interval 7 the shift is six days, so a usage counts toward the date six
                // days after the day it started. With interval 1 the shift is zero and each usage
                // counts toward its own date.
                return appInstanceIntervals.GroupBy(peakConcurrentApplicationInstances => DbFunctions.TruncateTime(DbFunctions.AddDays(peakConcurrentApplicationInstances.ApplicationStartDate, interval - 1)))
                    .Select(appInstanceCountGroup => new TrendItem
                    {
                        Date = appInstanceCountGroup.Key.Value,
                        Value = appInstanceCountGroup.Count()
                    }).OrderBy(item => item.Date).ToList();
            }

        }

        /// <summary>
        /// Ranks applications by usage inside the UTC filter range and returns up to ten summaries,
        /// largest count first, each with the application's details attached.
        /// </summary>
        public IList<ApplicationSummary> GetPopularApplicationInstances(Filter f)
        {
            using (var session = CreateSession())
            {
                // AsEnumerable pulls the applications into memory before filtering. An application
                // qualifies when it has a usage starting within [From, To] in UTC. The key taken
                // for it is the ApplicationId of its first usage, and grouping by that key yields
                // the distinct ids used below.
                var appGroup = session.Applications.AsEnumerable().Where(x => x.ApplicationUsages.Count > 0 && x.ApplicationUsages.Any(y => y.ApplicationStartDate >= f.From.ToUniversalTime() && y.ApplicationStartDate <= f.To.ToUniversalTime())).GroupBy(a => a.ApplicationUsages.Select(x => x.ApplicationId).FirstOrDefault()).Select(z => z.Key).ToList();

                List<PopularApplications> appCnt = new List<PopularApplications>();
                // A separate database query runs for each id. It repeats the range test on the
                // server and keeps applications that have a usage with that ApplicationId. It then
                // groups them by their first usage's ApplicationId and takes the first group,
                // whose Count is the number of applications in it.
                foreach (var E in appGroup)
                {
                    var query = session.Applications.Where(x => x.ApplicationUsages.Count > 0 && x.ApplicationUsages.Any(y => y.ApplicationStartDate >= f.From.ToUniversalTime() && y.ApplicationStartDate <= f.To.ToUniversalTime())).Where(q => q.ApplicationUsages.Any(x => x.ApplicationId == E)).GroupBy(x => x.ApplicationUsages.Select(y => y.ApplicationId).FirstOrDefault()).Select(x => new PopularApplications()
                    {
                        ApplicationId = x.Key,
                        Count = x.Count()
                    }).FirstOrDefault();
                    appCnt.Add(query);
                }

                // SelectMany pairs each count with the matching ids in appGroup; those ids are
                // distinct group keys, so each count pairs once. Details come from GetApplication,
                // which opens its own session per call. It runs for every entry before sorting,
                // because the projection comes before OrderByDescending, and only the ten highest
                // counts are then kept.
                return appCnt.SelectMany(app => appGroup.Where(a => a == app.ApplicationId),
                                         (app, Appid) => new ApplicationSummary
                                         {
                                             Value = app.Count,
                                             Details = this.GetApplication(app.ApplicationId)
                                         }).OrderByDescending(t => t.Value).Take(10).ToList();

            }
        }

        /// <summary>
        /// Loads one application by id in a fresh session. SingleOrDefault returns null when none
        /// matches and throws when more than one does.
        /// </summary>
        private Application GetApplication(Guid appid)
        {
            using (var session = CreateSession())
            {
                return session.Applications.SingleOrDefault(x => x.Id == appid);
            }
        }

        /// <summary>
        /// Returns rows for the ten desktop groups with the most distinct users among connections
        /// established within the UTC filter range, with one row per tag of each of those groups.
        /// </summary>
        public IList<DesktopGroupSummary> GetPopularTags(Filter filter)
        {
            using (var session = this.CreateSession())
            {
                // Connections are selected by EstablishmentDate, inclusive at both ends after
                // converting the bounds to UTC. Only the desktop group and user id are carried on,
                // and the grouping keys on the group's id and name.
                var sessions = from item in session.Connections

                       where item.EstablishmentDate >= filter.From.ToUniversalTime() && item.EstablishmentDate <= filter.To.ToUniversalTime()
                       select new 
                       {
                           DesktopGroup = item.DesktopGroup,
                           UserId = item.UserId,
                       };

                // Group the result by applications 
                var activeUser = sessions.GroupBy(grp => new { grp.DesktopGroup.Id, grp.DesktopGroup.Name })
                    .Select(grp => new DesktopGroupDataTransfer
                    {
                        Id = grp.Key.Id,
                        Name = grp.Key.Name,
                        UserCount = grp.Select(x => x.UserId).Distinct().Count()
                    }).OrderByDescending(x => x.UserCount).Take(10);

                // The top ten are joined on desktop group id with a flat list of (desktop group,
                // tag) pairs, drawn from groups that had a connection in the same range. Being an
                // inner join, a group without tags drops out, and a group with three tags appears
                // three times, each row carrying the group's user count. Distinct and ToList run
                // the composed query while the session is still open.
                return activeUser.Join(session.DesktopGroups
                                              .Where(x => x.Sessions.Any(y => y.EstablishmentDate >= filter.From.ToUniversalTime() && y.EstablishmentDate <= filter.To.ToUniversalTime()))
                                              .SelectMany(DesktopGroup => DesktopGroup.Tags,
                                                          (DesktopGroup, Tags) => new
                                                          {
                                                              Desktopgroup = DesktopGroup,
                                                              tag = Tags,
                                                          }),
                       first => first.Id,
                       second => second.Desktopgroup.Id,
                       (first, second) => new DesktopGroupSummary
                       {
                           Value = first.UserCount,
                           DesktopGroup = first,
                           Tag = new TagDataTransfer
                           {
                               Id = second.Desktopgroup.Id,
                               Name = second.tag.Name,
                               Description = second.tag.Description
                           }
                       }).Distinct().ToList();
            }
        }

        /// <summary>
        /// Returns, per day, the ten desktop groups with the most distinct users whose logon
        /// started on that day.
        /// </summary>
        public Dictionary<DateTime, IEnumerable<SessionSummary>> GetSessionsByLogonDate(Filter filter)
        {
            using (var session = CreateSession())
            {
                // Moving LogOnStartDate forward by 1439 minutes and truncating yields the midnight
                // that ends its day. A logon at 00:00 stays on the same date, while 00:01 and
                // 23:59 both move to the next midnight. A null LogOnStartDate gives a null key and
                // is dropped; keys must be after From and at most To, both in UTC.
                var timedSessions = from sess in session.Connections
                                    let logonDate = System.Data.Entity.DbFunctions.TruncateTime(DbFunctions.AddMinutes(sess.LogOnStartDate, 1439))
                                    where logonDate != null && logonDate > filter.From.ToUniversalTime() && logonDate <= filter.To.ToUniversalTime()

                                    select new 
                                    {
                                        Time = logonDate,
                                        Session = new 
                                        {
                                            sess.LogOnStartDate,
                                            sess.ReconnectionDate,
                                            sess.ReconnectionCount,
                                            sess.DesktopGroup,
                                            sess.UserId,
                                        }
                                    };

                // ToList ends the server part. Keys are grouped in memory by the string
                // DataTypeUtilities.ConvertToDateString makes of them. Each string is parsed back
                // with the format from GetNonPrecisionDateTimeFormat under the invariant culture
                // to form the day key.
                var timedSessionGroups = timedSessions.ToList().GroupBy(s => DataTypeUtilities.ConvertToDateString(s.Time.Value), s => s.Session)
                    .Select(sg => new
                    {
                        Time = DateTime.ParseExact(sg.Key, DataTypeUtilities.GetNonPrecisionDateTimeFormat(), CultureInfo.InvariantCulture),
                        Sessions = sg,
                    });

                // ToDictionary throws if two groups parse to the same DateTime. Within a day,
                // sessions are grouped by desktop group id and name, each group's value is its
                // number of distinct UserId values, and only the ten largest are kept, highest
                // first.
                var summaries = timedSessionGroups.ToList().ToDictionary(
                        summed => summed.Time,
                        summed => summed.Sessions.GroupBy(s => new
                        {
                            s.DesktopGroup.Id,
                            s.DesktopGroup.Name,
                        })
                            .Select(g => new
                            {
                                DesktopGroup = new DesktopGroupDataTransfer
                                {
                                    Id = g.Key.Id,
                                    Name = g.Key.Name,
                                },
                                g,
                                Sessions = g.Select(s => new
                                {
                                    s.LogOnStartDate,
                                    s.ReconnectionDate,
                                    s.ReconnectionCount,
                                    s.DesktopGroup.Id,
                                    s.UserId,
                                }),
                            })
                            .Select(c => new SessionSummary
                            {
                                DesktopGroup = c.DesktopGroup,
                                Value = c.g.Select(x => x.UserId).Distinct().Count()
                            }).OrderByDescending(x => x.Value).Take(10));


                return summaries;
            }
        }

        /// <summary>
        /// Same day-keyed shape as GetSessionsByLogonDate, but restricted to connections with no
        /// recorded logon start, and counting connections rather than users.
        /// </summary>
        public Dictionary<DateTime, IEnumerable<SessionSummary>> GetSessionsFailuresPerDesktopGroup(Filter filter)
        {
            using (var session = CreateSession())
            {
                // Here the day key comes from EstablishmentDate moved forward 1439 minutes and
                // truncated, so an establishment at 09:15 counts toward the following midnight.
                // Only rows whose LogOnStartDate is null pass the filter.
                var timedSessions = from sess in session.Connections
                                    let logonDate = System.Data.Entity.DbFunctions.TruncateTime(DbFunctions.AddMinutes(sess.EstablishmentDate, 1439))
                                    where logonDate != null && logonDate > filter.From.ToUniversalTime() && logonDate <= filter.To.ToUniversalTime() && (sess.LogOnStartDate == null)

                                    select new
                                    {
                                        Time = logonDate,
                                        Session = new
                                        {
                                            sess.LogOnStartDate,
                                            sess.ReconnectionDate,
                                            sess.ReconnectionCount,
                                            sess.DesktopGroup,
                                            sess.UserId,
                                            sess.Id,
                                        }
                                    };

                // Same string round trip as in GetSessionsByLogonDate: group by the
                // ConvertToDateString text, then parse it back into the day key with the invariant
                // culture.
                var timedSessionGroups = timedSessions.ToList().GroupBy(s => DataTypeUtilities.ConvertToDateString(s.Time.Value), s => s.Session)
                                                        .Select(sg => new
                                                        {
                                                            Time =
                                                                DateTime.ParseExact(sg.Key, DataTypeUtilities.GetNonPrecisionDateTimeFormat(), CultureInfo.InvariantCulture),
                                                            Sessions = sg,
                                                        });

                // Value counts the selected Id of every connection in the desktop group. Each
                // connection therefore adds one, including repeat connections by the same user,
                // and the ten highest groups per day are kept.
                var summaries = timedSessionGroups.ToList().ToDictionary(
                        summed => summed.Time,
                        summed => summed.Sessions.GroupBy(s => new
                        {
                            s.DesktopGroup.Id,
                            s.DesktopGroup.Name,
                        })
                            .Select(g => new
                            {
                                DesktopGroup = new DesktopGroupDataTransfer
                                {
                                    Id = g.Key.Id,
                                    Name = g.Key.Name,
                                },
                                g,
                                Sessions = g.Select(s => new
                                {
                                    s.LogOnStartDate,
                                    s.ReconnectionDate,
                                    s.ReconnectionCount,
                                    DesktopGroupId = s.DesktopGroup.Id,
                                    s.UserId,
                                    s.Id,
                                }),
                            })
                            .Select(c => new SessionSummary
                            {
                                DesktopGroup = c.DesktopGroup,
                                Value = c.g.Select(x => x.Id).Count()
                            }).OrderByDescending(x => x.Value).Take(10));


                return summaries;
            }
        }


        /// <summary>
        /// Returns, per day keyed by connection StartDate, summary rows built from per-machine
        /// connection counts and distinct-user counts.
        /// </summary>
        public Dictionary<DateTime, IEnumerable<SessionSummary>> GetMachinesTopUsers(Filter filter)
        {
            using (var session = CreateSession())
            {
                // Both bounds are converted to UTC.
                var timedSessions = from sess in session.Connections
                                    let logonDate = System.Data.Entity.DbFunctions.TruncateTime(DbFunctions.AddMinutes(sess.StartDate, 1439))
                                    where logonDate != null && logonDate > filter.From.ToUniversalTime() && logonDate <= filter.To.ToUniversalTime()
                                    select new
                                    {

                                        Time = logonDate,
                                        Session = new
                                        {
                                            sess.Id,
                                            sess.RemoteHostingMachine.Platform,
                                            sess.RemoteHostingMachine.ControllerId,
                                            sess.RemoteHostingMachine.MachineName,
                                            sess.RemoteHostingMachine.Catalog,
                                            sess.RemoteUserName,
                                            MachineId = sess.RemoteHostingMachine.Id,
                                            sess.UserId,
                                        }
                                    };

                // Day keys are loaded, grouped by their ConvertToDateString text and parsed back,
                // as in the other per-day summaries.
                var timedSessionGroups = timedSessions.ToList().GroupBy(s => DataTypeUtilities.ConvertToDateString(s.Time.Value), s => s.Session)
                    .Select(sg => new
                    {
                        Time = DateTime.ParseExact(sg.Key, DataTypeUtilities.GetNonPrecisionDateTimeFormat(), CultureInfo.InvariantCulture),
                        Sessions = sg,
                    });

                // Within each day, connections are grouped by the hosting machine's platform,
                // controller, name, catalog and machine id, together with the remote user name.
                // One machine therefore splits into several rows when several remote user names
                // used it. Each row keeps its connection count as TotalSessions and its distinct
                // users. Rows are regrouped on keys holding newly built objects, with values
                // summed and the twenty highest kept, then grouped by desktop group and day with
                // the first machine kept, gathered through a lookup, and flattened; Skip(0) passes
                // every element through.
                var summaries = timedSessionGroups.ToList().ToDictionary(
                         summed => summed.Time,
                         summed => summed.Sessions
                                   .GroupBy(s => new
                                   {
                                       s.Platform,
                                       s.ControllerId,
                                       s.MachineName,
                                       s.Catalog,
                                       s.RemoteUserName,
                                       s.MachineId,
                                   })
                             .Select(g => new
                             {
                                 Time = summed.Time,
                                 Machine = new DesktopGroupBreakdown
                                 {
                                     DesktopGroup = new DesktopGroupDataTransfer { Id = g.Key.MachineId },
                                     Platform = g.Key.Platform,
                                     Controller = g.Key.ControllerId,
                                     Name = g.Key.MachineName,
                                     TotalSessions = g.Count(),
                                     DesktopGroupName = g.Key.Catalog,
                                 },
                                 Users = g.Select(x => x.UserId).Distinct().Count(),
                             })
                             .GroupBy(c => new
                             {
                                 Time = c.Time,
                                 DesktopGroup = new DesktopGroupDataTransfer
                                 {
                                     Id = c.Machine.Id,
                                     Name = c.Machine.Name,
                                 },
                                 Machines = c.Machine
                             })
                             .Select(t => new SessionSummary
                             {
                                 Time = t.Key.Time,
                                 DesktopGroup = t.Key.DesktopGroup,
                                 Machines = t.Key.Machines,
                                 Value = t.Sum(x => x.Users),
                             })
                             .OrderByDescending(t => t.Value).Take(20)

                            .GroupBy(s => new
                            {
                                DesktopGroup = s.DesktopGroup,
                                Time = s.Time,
                            })
                            .Select(c => new SessionSummary
                            {
                                Time = c.Key.Time,
                                DesktopGroup = c.Key.DesktopGroup,
                                Machines = c.Select(x => x.Machines).FirstOrDefault(),
                                Value = c.Sum(x => x.Value),
                            }).ToLookup(x => x.DesktopGroup)
                              .SelectMany(x => x.Skip(0).Select(y => y)));




                return summaries;
            }
        }

        /// <summary>
        /// Returns, per bucket, the largest logon duration in milliseconds among ICA connections
        /// that have a hosting machine and a logon start.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageLogOnDuration(Filter filter, int interval)
        {
            // The bounds are used without UTC conversion, as in the session-start methods.
            var start = filter.From;
            var end = filter.To;

            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval
                IEnumerable <DateTime?> sessionIntervals = 
                from c in session.Connections
            where c.StartDate > start && c.StartDate < end && c.ConnectionTypeName == "ICA" select System.Data.Entity.DbFunctions.TruncateTime(DbFunctions.AddMinutes(c.StartDate, interval - 1));
                // sessionIntervals is typed as IEnumerable, so the filtering, the pairing with
                // Connections and the grouping all run in memory from here. Each key is the
                // midnight reached after moving StartDate forward interval - 1 minutes. Keys are
                // not de-duplicated, so a key shared by many connections pairs with Connections
                // once per connection.
                IEnumerable<DateTime> sessionIntervalDistincts = sessionIntervals.Where(t => t.HasValue).
                    Select(x => x.Value);

                // For each unique interval compute the logon duration of each session
                var sessionSummary = (from Time in sessionIntervalDistincts
                                      from connection in session.Connections
                                      where
                                          connection.StartDate != null && connection.LogOnStartDate != null && 
                                          connection.StartDate >= Time &&
                                          connection.StartDate <= Time.AddMinutes(interval - 1) &&
                                          connection.ConnectionTypeName == "ICA" &&
                                          connection.RemoteHostingMachine != null
                                      select new
                                      {
                                          // A connection is kept when its StartDate lies in [key,
                                          // key + interval - 1 minutes]. LOD is StartDate minus
                                          // LogOnStartDate in milliseconds: a logon start at
                                          // 08:00:00 and a start at 08:00:12 give 12000. Negative
                                          // values are dropped. Distinct on key, duration and id
                                          // folds the repeats caused by duplicate keys, and the
                                          // final group gives each key its largest duration.
                                          Minute = Time,
                                          LOD = (connection.StartDate.Value - connection.LogOnStartDate.Value).TotalMilliseconds,
                                          connection.Id
                                      }).Where(rs => rs.LOD >= 0).Distinct()
                    .Select(x => new TrendItem
                    {
                        Date =
                            new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                        Value = x.LOD
                    });

                // Group by Minute
                return sessionSummary.GroupBy(keyvaluepair => keyvaluepair.Date)
                    .Select(group => new TrendItem
                    {
                        Date = group.Key,
                        Value = group.Max(sc => sc.Value)
                    }).OrderBy(item => item.Date).ToList();
            }
        }

        /// <summary>
        /// Counts successful ICA connections, those with no recorded failures, per interval bucket.
        /// The bounds are converted to UTC before comparing with EstablishmentDate.
        /// </summary>
        public IEnumerable<TrendItem> GetPeakConLicenseSukuUsers(Filter filter, int interval)
        {
            var start = filter.From;
            var end = filter.To;

            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval

                var sessionIntervals = from c in (from connection in session.Connections
                                                    where connection.EstablishmentDate >= start.ToUniversalTime() && connection.EstablishmentDate <= end.ToUniversalTime() &&
                                                    connection.Failures.Count == 0 && connection.ConnectionTypeName == "ICA"
                                                    select new
                                                    {
                                                        // Keys come from failure-free ICA connections
                                                        // established within the bounds: the establishment
                                                        // time is moved forward interval - 1 minutes and
                                                        // truncated to midnight. With interval 15, a 23:50
                                                        // establishment keys to the next day and 23:40 to
                                                        // its own day. Distinct leaves one row per key.
                                                        Time = System.Data.Entity.DbFunctions.TruncateTime(
                                                            DbFunctions.AddMinutes(connection.EstablishmentDate, interval - 1))
                                                    }).Distinct()
                                         from sess in session.Connections
                                         where
                                             sess.EstablishmentDate != null &&
                                             sess.EstablishmentDate >= c.Time.Value &&
                                             sess.EstablishmentDate <= DbFunctions.AddMinutes(c.Time.Value, interval - 1).Value
                                              && sess.Failures.Count == 0 && sess.ConnectionTypeName == "ICA" && sess.RemoteHostingMachine != null
                                         select new
                                         {
                                             // For each key, the counted connections are those
                                             // established from the key through interval - 1
                                             // minutes after it, both ends included, that also
                                             // pass the failure, ICA and hosting-machine tests.
                                             // The window is not limited to the filter bounds.
                                             Time = c.Time,
                                             Session = sess,
                                         };
                    // The paired rows are loaded, then grouped in memory by the
                    // DataTypeUtilities.ConvertToDateString text of their key. Because the keys
                    // are distinct before pairing, a connection adds one to every key whose window
                    // holds it.
                    var sessionGroups = sessionIntervals.ToList().GroupBy(rs => DataTypeUtilities.ConvertToDateString(rs.Time.Value));

                // Each group's row count becomes the value, and ConvertToDateTime rebuilds the
                // date. The projection and the sort run when the caller enumerates the result,
                // over rows already loaded by ToList.
                return sessionGroups.Select(sessionGroup => new TrendItem
                {
                    Date = DataTypeUtilities.ConvertToDateTime(sessionGroup.Key),
                    Value = sessionGroup.Count()
                }).OrderBy(item => item.Date);
            }
        }

        /// <summary>
        /// Daily version: one point per day, counting failure-free ICA connections with a hosting
        /// machine that were established on that day.
        /// </summary>
        public IEnumerable<TrendItem> GetPeakConLicenseSukuUsersByDay(Filter filter)
        {
            var start = filter.From;
            var end = filter.To;
            // With Interval at 1, AddDays with Interval - 1 adds zero days, so each key is the
            // midnight of the establishment date. The window runs from that midnight up to but
            // excluding the next one.
            const int Interval = 1;

            
            using (var session = CreateSession())
            {
                //Session start for each session mapped to interval
                var sessionIntervals = from c in (from connection in session.Connections
                                                  where connection.EstablishmentDate >= start.ToUniversalTime() && connection.EstablishmentDate <= end.ToUniversalTime() &&
                                                  connection.Failures.Count == 0 && connection.ConnectionTypeName == "ICA"
                                                  select new
                                                  {
                                                      Time = System.Data.Entity.DbFunctions.TruncateTime(
                                                      DbFunctions.AddDays(connection.EstablishmentDate, Interval - 1))
                                                  }).Distinct()
                                         from sess in session.Connections
                                         where sess.EstablishmentDate != null &&
                                         sess.EstablishmentDate >= c.Time.Value &&
                                         sess.EstablishmentDate < DbFunctions.AddDays(c.Time.Value, Interval).Value
                                         && sess.Failures.Count == 0 && sess.ConnectionTypeName == "ICA"  && sess.RemoteHostingMachine != null
                                         select new
                                         {
                                             Time = c.Time,
                                             Session = sess,
                                         };

                // Grouping, projection and sort mirror GetPeakConLicenseSukuUsers. Since the day
                // windows do not overlap, each connection is counted at most once, under its own
                // day: an establishment at 23:59 counts toward that day, and one at 00:00 toward
                // the next.
                var sessionGroups = sessionIntervals.ToList().GroupBy(rs => DataTypeUtilities.ConvertToDateString(rs.Time.Value));
                return sessionGroups.Select(sessionGroup => new TrendItem
                {
                    Date = DataTypeUtilities.ConvertToDateTime(sessionGroup.Key),
                    Value = sessionGroup.Count()
                }).OrderBy(item => item.Date);
            }
        }
    } 
}
