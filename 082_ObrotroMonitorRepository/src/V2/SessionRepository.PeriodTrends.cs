/*
 * Builds the session, logon and connection-failure reports for desktop groups over a time range,
 * as trend items and summaries. Most methods read one of the shared query helpers, such as
 * SessionCounts, UniqueUserCounts, SessionData, OneHourDataSummary, SessionSummary or the
 * connection-failure sources, and filter to the requested desktop groups or machines. They then
 * group by minute, hour, day, weekday or group before calling ToList. The grouped rows are laid
 * onto a frame in memory, such as 24 hours of the day, 7 weekdays, each hour or day of the range,
 * or every known desktop group, with null or zero where no data exists. Several results are lazy
 * queries over those in-memory lists, so the final joins run when the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Per-desktop-group summary of peak, average and unique user counts for the range. The
        /// counts are those of the groups that hold any of the given machines (of every group when
        /// none are given), and the result covers every known group, not only groups with data.
        /// </summary>
        public IEnumerable<SessionSummary> GetSessionSummary(DateTime from, DateTime to, List<Guid> machineIds)
        {
            // Session-count rows are kept when their desktop group contains any of the requested
            // machines, or all rows when the list is empty. Per group this yields the mean and the
            // maximum UserCount. The other summary fields are set to zero so the row can be merged
            // with the unique-user row below.
            var sessionCountSummary = this.SessionCounts(from, to)
                .Where(c => c.DesktopGroup.Machines.Any(m => machineIds.Contains(m.Id)) || machineIds.Count == 0)
                .GroupBy(countGroup => new { countGroup.DesktopGroup.Id })
                .Select(countGroup => new SessionSummary
                {
                    AverageUserCount = countGroup.Average(c => c.UserCount),
                    PeakUserCount = countGroup.Max(c => c.UserCount),
                    UniqueUserCount = 0,
                    AverageSessionCount = 0,
                    AverageHoursPerDay = 0,
                    DesktopGroup = new DesktopGroupDataTransfer
                    {
                        Id = countGroup.Key.Id
                    }
                });
            // Counts distinct UserId values per desktop group over the unique-user source, with
            // the same machine filter, and only UniqueUserCount is non-zero. Example: rows for
            // users A, A and B in one group give a count of 2.
            var uniqueUserCounts = this.UniqueUserCounts(from, to)
                .Where(c => c.DesktopGroup.Machines.Any(m => machineIds.Contains(m.Id)) || machineIds.Count == 0)
                .GroupBy(sess => new { sess.DesktopGroup.Id })
                .Select(sessGroup => new SessionSummary
                {
                    AverageUserCount = 0,
                    PeakUserCount = 0,
                    UniqueUserCount = sessGroup.Select(s => s.UserId).Distinct().Count(),
                    AverageSessionCount = 0,
                    AverageHoursPerDay = 0,
                    DesktopGroup = new DesktopGroupDataTransfer {Id = sessGroup.Key.Id}
                });
            // Each row from the two queries fills only some of the summary fields and sets the
            // rest to zero (the database query takes the same fields, in the same order, from
            // both). Summing each field per desktop group therefore merges the count row and the
            // unique-user row into a single record.
            var desktopGroupSummaries = sessionCountSummary.Union(uniqueUserCounts)
                .GroupBy(sess => new { sess.DesktopGroup.Id })
                .Select(unionGrouped => new
                {
                    DesktopGroup = new DesktopGroupDataTransfer {Id = unionGrouped.Key.Id},
                    PeakUserCount = unionGrouped.Sum(x => x.PeakUserCount),
                    AverageSessionCount = unionGrouped.Sum(x => x.AverageSessionCount),
                    AverageUserCount = unionGrouped.Sum(x => x.AverageUserCount),
                    UniqueUserCount = unionGrouped.Sum(x => x.UniqueUserCount),
                    AverageHoursPerDay = unionGrouped.Sum(x => x.AverageHoursPerDay)
                })
                .ToList();
            // Every desktop group is loaded, id and name only, so the join below can emit groups
            // that had no session data.
            var desktopGroups = this.DynamicDataLookupsDatabase.DesktopGroups
                .Select(d => new DesktopGroupDataTransfer { Id = d.Id, Name = d.Name })
                .ToList();
            // Left join from the full group list: a group with no merged summary row gets null for
            // dgs, and every numeric field becomes zero. The returned query is lazy and runs over
            // the two in-memory lists when enumerated.
            return from dg in desktopGroups
                   join r in desktopGroupSummaries on dg.Id equals r.DesktopGroup.Id into dgJoined
                   from dgs in dgJoined.DefaultIfEmpty()
                   select new SessionSummary
                   {
                       // The merged summaries carry only the group id, so the name comes from the
                       // lookup list.
                       DesktopGroup = new DesktopGroupDataTransfer { Id = dg.Id, Name = dg.Name },
                       PeakUserCount = dgs == null ? 0 : dgs.PeakUserCount,
                       AverageSessionCount = dgs == null ? 0d : dgs.AverageSessionCount,
                       AverageUserCount = dgs == null ? 0d : dgs.AverageUserCount,
                       UniqueUserCount = dgs == null ? 0 : dgs.UniqueUserCount,
                       AverageHoursPerDay = dgs == null ? 0d : dgs.AverageHoursPerDay
                   };
        }

        /// <summary>
        /// Per-minute average logon duration for the given desktop groups, each minute paired with
        /// a nine-step breakdown. Only minutes that have session data appear; nothing pads the
        /// result to a fixed frame.
        /// </summary>
        public IEnumerable<LogOnDurationTrendItem> GetAverageLogonDurationTrend(
            DateTime from, 
            DateTime to, 
            List<Guid> desktopGroupIds)
        {
            // Timestamps are rebuilt with seconds set to zero so rows within the same minute group
            // together. The average is total Duration over total LogOns across all selected
            // groups: 3 logons taking 30 in total plus 1 taking 10 give 40 / 4 = 10. After
            // materializing, the value is truncated toward zero and a NaN quotient becomes null.
            var durationGrouping = this.SessionData(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(x => new
                {
                    Minute = DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                    x.Duration,
                    x.LogOns
                })
                .GroupBy(u => u.Minute)
                .Select(r => new
                {
                    Time = r.Key,
                    Duration = r.Sum(u => u.Duration) / r.Sum(u => u.LogOns)
                })
                .ToList()
                .Select(
                    r => new LogOnDurationTrendItem
                    {
                        Date = r.Time.Value,
                        Duration = !double.IsNaN(Math.Truncate(r.Duration)) ? Math.Truncate(r.Duration) : null,
                        Breakdown = new Collection<LogOnStepItem>()
                    })
                .ToList();
            // Left join in memory against GroupedLogOnDurationTrend on the minute timestamp. Total
            // is the minute average from above, and the other eight steps come from the matching
            // row, or are null when no row matches. If several rows share a timestamp, that minute
            // appears once per matching row.
            var logOnDurationGroupedByTime = (from lt in durationGrouping
                        join s in this.GroupedLogOnDurationTrend(@from, to, desktopGroupIds) on (DateTime?)lt.Date equals s.Time into sGroup
                        from sg in sGroup.DefaultIfEmpty()
                        select new LogOnDurationTrendItem
                        {
                            Date = lt.Date,
                            Duration = lt.Duration,
                            Breakdown = new Collection<LogOnStepItem>
                            {
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = lt.Duration},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Brokering, Duration = sg == null ? null : sg.Brokering},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.VMStart, Duration = sg == null ? null : sg.VmStart},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Hdx, Duration = sg == null ? null : sg.Hdx},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = sg == null ? null : sg.Authentication},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Gpos, Duration = sg == null ? null : sg.Gpo},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = sg == null? null : sg.LogonScripts},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.ProfileLoad, Duration = sg == null? null : sg.ProfileLoad},
                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Interactive, Duration = sg == null? null : sg.Interactive}
                            }
                        });
            // The query is lazy: the join is performed when the caller enumerates the result, and
            // again on each further enumeration.
            return logOnDurationGroupedByTime;
        }

        /// <summary>
        /// Logon duration averaged by hour of day, folding every day in the range into 24 buckets.
        /// </summary>
        public IEnumerable<TrendItem> GetHourlyLogonDurationTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // Grouping uses only the hour of the minute-truncated timestamp, so 09:15 on one day
            // and 09:40 on another share bucket 9. Each bucket's value is summed Duration over
            // summed LogOns.
            var durationGrouping = this.SessionData(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(x => new
                {
                    Minute = DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                    x.Duration,
                    x.LogOns
                })
                .GroupBy(u => u.Minute.Value.Hour)
                .Select(r => new GroupedLogOnDurationTrendItem { GroupByDate = r.Key, Value = r.Sum(u => u.Duration) / r.Sum(u => u.LogOns) })
                .ToList();
            // Frames the result as hours 0 to 23 with a left join, and an hour without data gets a
            // null value and an empty breakdown. Every item is stamped with from's calendar day
            // and the bucket hour, so the date carries nothing beyond the hour.
            return (from h in Enumerable.Range(0, 24) 
                    join r in durationGrouping on h equals r.GroupByDate into hourJoin
                    from hj in hourJoin.DefaultIfEmpty()
                    select new GroupedLogOnDurationTrendItem
            {
                GroupByDate = h, 
                Value = hj?.Value ?? null,
                Breakdown = hj == null? new Collection<LogOnStepItem>(): hj.Breakdown
            }).ToList()
            .Select(d => new TrendItem
            {
                Date = new DateTime(from.Year, from.Month, from.Day, d.GroupByDate, 0, 0),
                Value = d.Value,
                Breakdown = d.Breakdown
            });
        }

        /// <summary>
        /// Logon duration by weekday from the hourly summary rows, always seven items from Sunday
        /// to Saturday.
        /// </summary>
        public IEnumerable<TrendItem> GetTrendByWeekDaySummary(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // Rows are grouped by DayOfWeek across the whole range, so every Monday in the range
            // lands in one group. Value is summed TotalDuration over summed TotalLogOnCount. Each
            // step total counts a null step duration as -1 before the sums and the logon count go
            // to GetLogonDurationBreakdown. After materializing, Value and every step duration are
            // divided by 1000, and a null breakdown stays null.
            var durationGrouping = this.OneHourDataSummary(from, to, desktopGroupIds)
                .GroupBy(d => d.SummaryDate.DayOfWeek)
                .Select(dGroup => new
                {
                    WeekDay = dGroup.Key,
                    Value = dGroup.Sum(d => d.TotalDuration) / dGroup.Sum(d => d.TotalLogOnCount),
                    Breakdown = this.GetLogonDurationBreakdown(
                        dGroup.Sum(d => d.BrokeringDuration ?? -1),
                        dGroup.Sum(d => d.VMStartDuration ?? -1),
                        dGroup.Sum(d => d.HdxDuration ?? -1),
                        dGroup.Sum(d => d.AuthenticationDuration ?? -1),
                        dGroup.Sum(d => d.GpoDuration ?? -1),
                        dGroup.Sum(d => d.LogOnScriptsDuration ?? -1),
                        dGroup.Sum(d => d.ProfileLoadDuration ?? -1),
                        dGroup.Sum(d => d.InteractiveDuration ?? -1),
                        dGroup.Sum(d => d.TotalLogOnCount))
                })
                .ToList()
                .Select(x => new
                {
                    WeekDay = (int)x.WeekDay,
                    Value = x.Value / 1000,
                    Breakdown = (x.Breakdown!= null)? new Collection<LogOnStepItem>(x.Breakdown.Select(d => new LogOnStepItem
                    {
                        LogOnStep = d.LogOnStep,
                        Duration = d.Duration / 1000
                    }).ToList()) : null
                });

            // The int cast of DayOfWeek makes 0 Sunday and 6 Saturday. A weekday with no rows gets
            // a null value and an empty breakdown.
            return 
                from w in Enumerable.Range(0, 7)
                let wGroup =
                    from grp in durationGrouping
                    where grp.WeekDay == w
                    select grp
                from wg in wGroup.DefaultIfEmpty()
                select new TrendItem
                {
                    // Dates land in the Sunday-first week that contains from. Example: if from is
                    // a Wednesday (3), w = 0 gives the Sunday three days earlier and w = 6 the
                    // Saturday three days later.
                    Date = @from.Date.AddDays(w - (int)@from.DayOfWeek), 
                    Value = wg?.Value ?? null,
                    Breakdown = wg?.Breakdown ?? new Collection<LogOnStepItem>()
                };

        }

        /// <summary>
        /// Total logons per minute across the selected desktop groups; only minutes with session
        /// data appear.
        /// </summary>
        public IEnumerable<TrendItem> GetLogonCountTrend(
            DateTime from, 
            DateTime to, 
            List<Guid> desktopGroupIds)
        {

            // Seconds are dropped from each timestamp so rows within one minute are summed
            // together, and the list is materialized before it is returned.
            var logonsGrouping = this.SessionData(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(x => new
                {
                    Minute = DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                    LogOnCount = x.LogOns
                })
                .GroupBy(u => u.Minute)
                .Select(r => new
                {
                    Time = r.Key,
                    Sessions = r.Sum(u => u.LogOnCount)
                })
                .ToList()
                .Select(
                    r => new TrendItem
                    {
                        Date = r.Time.Value,
                        Value = r.Sessions,
                    })
                .ToList();

            return logonsGrouping;
        }

        /// <summary>
        /// Logons summed by hour of day over the whole range, returned as 24 items.
        /// </summary>
        public IEnumerable<TrendItem> GetHourlyLogonCountTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {

            // Only the hour is used as the group key, so all days of the range add into the same
            // 24 buckets.
            var countGrouping = this.SessionData(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(x => new
                {
                    Minute = DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                    LogOnCount = x.LogOns
                })
                .GroupBy(u => u.Minute.Value.Hour)
                .Select(r => new { Hour = r.Key, Value = r.Sum(u => u.LogOnCount) })
                .ToList();

            // Hours with no logons get a null value rather than zero. Every item carries from's
            // calendar day with the bucket hour.
            return (from h in Enumerable.Range(0, 24) 
                    let hourJoin = from g in countGrouping
                                    where g.Hour == h
                                    select g
                    from hj in hourJoin.DefaultIfEmpty()
                    select new { GroupByDate = h, Value = hj?.Value ?? null }).ToList()
                .Select(d => new TrendItem
                {
                    Date = new DateTime(from.Year, from.Month, from.Day, d.GroupByDate, 0, 0),
                    Value = d.Value
                });
        }

        /// <summary>
        /// Logon counts for each hour of the range, from the hourly summary rows.
        /// </summary>
        public IEnumerable<TrendItem> GetLogonCountSummaryTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {

            // Rows are grouped on the exact SummaryDate, so rows from different desktop groups at
            // the same hour are added together.
            var countGrouping = this.OneHourDataSummary(from, to, desktopGroupIds)
                .Select(x => new
                {
                    SummaryDate = x.SummaryDate,
                    LogOnCount = x.TotalLogOnCount
                })
                .GroupBy(u => u.SummaryDate)
                .Select(r => new { Date = r.Key, Value = r.Sum(u => u.LogOnCount) })
                .ToList();
            // The frame has one slot per hour: the integer part of the total hours from from to
            // to, plus one, so 06:00 to 12:00 gives 7 slots. A row fills a slot only when its
            // SummaryDate equals from plus that many whole hours exactly, and empty slots stay
            // null. If to is two or more hours before from, the count is negative and
            // Enumerable.Range throws ArgumentOutOfRangeException.
            return (from h in Enumerable.Range(0, (int)to.Subtract(@from).TotalHours + 1)
                    let j = @from.AddHours(h)
                    let cGroup = from g in countGrouping
                                    where g.Date == j
                                    select g
                    from cg in cGroup.DefaultIfEmpty()
                    select new { Date = j, cg?.Value }).ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
            
        }

        /// <summary>
        /// Average logons per machine for each hour of the range.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageLogonCountTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // The cast to double makes the division floating-point, so 10 logons over 4 machines
            // give 2.5. Both sums span every desktop group's row for that hour.
            var durationGrouping = this.OneHourDataSummary(from, to, desktopGroupIds)
                .GroupBy(u => u.SummaryDate)
                .Select(r => new
                {
                    Time = r.Key,
                    Value = (double)r.Sum(u => u.TotalLogOnCount) / r.Sum(u => u.NumberOfMachines)
                })
                .ToList();
            // Uses the same hourly frame as the summary count trend: (int)TotalHours + 1 slots
            // starting at from, exact timestamp matching, and null for hours without rows.
            return (from h in Enumerable.Range(0, (int)to.Subtract(@from).TotalHours + 1)
                    let j = @from.AddHours(h)
                    let durGroup =
                        from g in durationGrouping
                        where g.Time == j
                        select g
                    from dg in durGroup.DefaultIfEmpty()
                    select new { Date = j, dg?.Value }).ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
        }

        /// <summary>
        /// Hourly average logon duration over the range, with a nine-step breakdown, from the
        /// hourly summary rows.
        /// </summary>
        public IEnumerable<LogOnDurationTrendItem> GetAverageLogonDurationSummaryTrend(
            DateTime from, 
            DateTime to, 
            List<Guid> desktopGroupIds)
        {
            // Value is summed TotalDuration over summed TotalLogOnCount for the hour, while each
            // step field is the plain sum of that step and is not divided by the logon count.
            // Example: two rows with durations 40 and 20 and logons 4 and 2 give Value 60 / 6 =
            // 10, while Brokering durations 8 and 4 appear as 12.
            var durationGrouping = this.OneHourDataSummary(from, to, desktopGroupIds)
                .GroupBy(u => u.SummaryDate)
                .Select(r => new
                {
                    Time = r.Key,
                    Value = r.Sum(u => u.TotalDuration) / r.Sum(u => u.TotalLogOnCount),
                    BrokeringDuration = r.Sum(u => u.BrokeringDuration),
                    VMStartDuration = r.Sum(u => u.VMStartDuration),
                    HdxDuration = r.Sum(u => u.HdxDuration),
                    AuthenticationDuration = r.Sum(u => u.AuthenticationDuration),
                    GpoDuration = r.Sum(u => u.GpoDuration),
                    LogOnScriptsDuration = r.Sum(u => u.LogOnScriptsDuration),
                    ProfileLoadDuration = r.Sum(u => u.ProfileLoadDuration),
                    InteractiveDuration = r.Sum(u => u.InteractiveDuration)
                })
                .ToList();
            
            
            // Slots follow the hourly frame from from. An hour with no rows leaves Value and every
            // step null through the null-conditional reads.
            return (from h in Enumerable.Range(0, (int)to.Subtract(@from).TotalHours + 1)
                let j = @from.AddHours(h)
                let durGroup =
                    from g in durationGrouping
                    where g.Time == j
                    select g
                from dg in durGroup.DefaultIfEmpty()
                select new
                {
                    // dg?.Value is projected as Value and later becomes both Duration and the
                    // Total step.
                    Date = j, dg?.Value, 
                    BrokeringDuration = dg?.BrokeringDuration, 
                    VMStartDuration = dg?.VMStartDuration, 
                    HdxDuration = dg?.HdxDuration, 
                    AuthenticationDuration = dg?.AuthenticationDuration,
                    GpoDuration = dg?.GpoDuration,
                    LogOnScriptsDuration = dg?.LogOnScriptsDuration,
                    ProfileLoadDuration = dg?.ProfileLoadDuration,
                    InteractiveDuration = dg?.InteractiveDuration
                }).ToList()
                .Select(d => new LogOnDurationTrendItem
                {
                    Date = d.Date,
                    Duration = d.Value,
                    Breakdown = new Collection<LogOnStepItem>
                                {
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = d.Value},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.Brokering, Duration = d.BrokeringDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.VMStart, Duration = d.VMStartDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.Hdx, Duration = d.HdxDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = d.AuthenticationDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.Gpos, Duration = d.GpoDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = d.LogOnScriptsDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.ProfileLoad, Duration = d.ProfileLoadDuration},
                                    new LogOnStepItem {LogOnStep = (int)LogOnStep.Interactive, Duration = d.InteractiveDuration}
                                }
                });
        }

        /// <summary>
        /// Logons summed by hour of day from the hourly summary rows, as 24 items.
        /// </summary>
        public IEnumerable<TrendItem> GetLogonCountSummaryTrendForHourOfDay(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // Grouping on SummaryDate.Hour folds all days and all desktop groups into one bucket
            // per hour.
            var countGrouping = this.OneHourDataSummary(from, to, desktopGroupIds)
                .Select(x => new
                {
                    SummaryDate = x.SummaryDate,
                    LogOnCount = x.TotalLogOnCount
                })
                .GroupBy(u => u.SummaryDate.Hour)
                .Select(r => new { Hour = r.Key, Value = r.Sum(u => u.LogOnCount)})
                .ToList();
            // Hours without rows get a null value, and every item is stamped with from's day plus
            // the bucket hour.
            return (from h in Enumerable.Range(0, 24)
                    let cGroup = from g in countGrouping
                                    where g.Hour == h
                                    select g
                    from cg in cGroup.DefaultIfEmpty()
                    select new { Date = h, Value = cg?.Value }).ToList()
                .Select(d => new TrendItem
                {
                    Date = new DateTime(from.Year, from.Month, from.Day, d.Date, 0, 0),
                    Value = d.Value
                });
        }

        /// <summary>
        /// Sum of UserCount per minute across the selected desktop groups; minutes without rows are
        /// absent.
        /// </summary>
        public IEnumerable<TrendItem> GetSessionCountTrend(
            DateTime from, 
            DateTime to,
            List<Guid> desktopGroupIds)
        {
            // Seconds are cleared so rows within a minute share one key, and the sum adds the
            // counts of every selected group for that minute.
            var durationGrouping = this.SessionCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(x => new
                {
                    Minute = DbFunctions.CreateDateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                    Sessions = x.UserCount
                })
                .GroupBy(u => u.Minute)
                .Select(r => new
                {
                    Time = r.Key,
                    Sessions = r.Sum(u => u.Sessions)
                })
                .ToList()
                .Select(
                    r => new TrendItem
                    {
                        Date = r.Time.Value,
                        Value = r.Sessions,
                    })
                .ToList();

            return durationGrouping;
        }

        /// <summary>
        /// Daily session-count series that adds a scaled unique-user term to the daily sum of
        /// per-group averages.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageSessionCountSummaryTrend(
            DateTime from,
            DateTime to,
            List<Guid> desktopGroupIds)
        {
            // Mean UserCount per desktop group over the unique-user rows of the range, one entry
            // for each group that has rows.
            var uniqueUserCountGrouping = this.UniqueUserCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, r.UserCount })
                .GroupBy(u => u.Id)
                .Select(r => new
                {
                    DesktopGroupId = r.Key,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // Mean UserCount per desktop group per calendar day; TruncateTime drops the time of
            // day in the database.
            var durationGrouping = this.SessionCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, r.Minute, r.UserCount })
                .GroupBy(u => new
                {
                    u.Id,
                    Date = DbFunctions.TruncateTime(u.Minute)
                })
                .Select(r => new
                {
                    DesktopGroupId = r.Key.Id,
                    Time = r.Key.Date,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // Per day, Value sums the per-group daily means. MachinesCount sums the same rows'
            // values, so it equals Value for every day, and the ratio used below is 1 whenever
            // that sum is non-zero.
            var durationByDayGrouping = durationGrouping
                .GroupBy(u => u.Time)
                .Select(r => new
                {
                    Date = r.Key,
                    Value = r.Sum(u => u.Value),
                    MachinesCount = durationGrouping.Where(dg => dg.Time == r.Key).Select(dg => dg.Value).Sum(dg => dg),
                })
                .ToList();

            // One slot per whole day: TimeSpan.Days of to minus from, plus one, so 2.5 days gives
            // 3 slots. Slots are from.AddDays(h) and keep from's time of day, so they match the
            // truncated day keys only when from is at midnight. Each unique-user group yields its
            // own row per slot, so 3 slots and 2 groups give 6 items. With no such groups, one row
            // per slot has uu = 0. For a slot without session rows, the divisor in uu is zero.
            return (from h in Enumerable.Range(0, to.Subtract(@from).Days + 1)
                    let j = @from.AddDays(h)
                    let durGroup =
                        from g in durationByDayGrouping
                        where g.Date == j
                        select new { g.Value, g.MachinesCount }
                    let uniqueGroup =
                        from g in uniqueUserCountGrouping
                        where g.DesktopGroupId != null
                        select g
                    from uug in uniqueGroup.DefaultIfEmpty()
                    let uu =
                        uug != null
                            ? uug.Value * durGroup.Sum(u => u.Value) / durGroup.Sum(u => u.MachinesCount)
                            : 0
                    select new
                    {
                        // Value is the day's summed means plus uu, which is the group's mean when
                        // the ratio is 1. Example: summed means of 12 and a group mean of 5 give
                        // 12 + 5 × 12 / 12 = 17.
                        Date = j,
                        Value = durGroup.Sum(u => u.Value) + uu
                    })
                .ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
        }

        /// <summary>
        /// Hourly variant: per-group means are taken per calendar day and hour, then combined per
        /// day and hour for every hour of every day in the range.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageSessionCountSummaryTrendForHourOfDay( DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // Per-group mean of UserCount over the unique-user rows, as in the daily variant.
            var uniqueUserCountGrouping = this.UniqueUserCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, r.UserCount })
                .GroupBy(u => u.Id)
                .Select(r => new
                {
                    DesktopGroupId = r.Key,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // Keys combine desktop group, truncated date and hour, so each group's mean covers the
            // minutes of one clock hour on one day.
            var durationGrouping = this.SessionCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, Date = DbFunctions.TruncateTime(r.Minute), r.Minute.Hour, r.UserCount })
                .GroupBy(u => new
                {
                    u.Id,
                    u.Hour,
                    u.Date
                })
                .Select(r => new
                {
                    DesktopGroupId = r.Key.Id,
                    GroupHour = r.Key.Hour,
                    GroupDate = r.Key.Date,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // Sums the per-group means per date and hour. MachinesCount sums the same values and
            // so equals Value.
            var durationByHourGrouping = durationGrouping
                .GroupBy(u => new { u.GroupDate, u.GroupHour })
                .Select(r => new
                {
                    Date = r.Key.GroupDate,
                    Hour = r.Key.GroupHour,
                    Value = r.Sum(u => u.Value),
                    MachinesCount = durationGrouping.Where(dg => dg.GroupDate == r.Key.GroupDate && dg.GroupHour == r.Key.GroupHour).Select(dg => dg.Value).Sum(dg => dg),
                })
                .ToList();

            // The frame is (days + 1) × 24 slots. Each day is from.AddDays(d) matched exactly to
            // the truncated GroupDate, so matches need from to have no time part. As in the daily
            // variant, each slot yields one row per unique-user group, or a single row with uu = 0
            // when there are none.
            return (from d in Enumerable.Range(0, to.Subtract(@from).Days + 1)
                    let e = @from.AddDays(d)
                    from h in Enumerable.Range(0, 24)
                    let durGroup =
                        from g in durationByHourGrouping
                        where g.Date == e && g.Hour == h
                        select new { g.Value, g.MachinesCount }
                    let uniqueGroup =
                        from g in uniqueUserCountGrouping
                        where g.DesktopGroupId != null
                        select g
                    from uug in uniqueGroup.DefaultIfEmpty()
                    let uu =
                        uug != null
                            ? uug.Value * durGroup.Sum(u => u.Value) / durGroup.Sum(u => u.MachinesCount)
                            : 0
                    select new
                    {
                        // The slot date is rebuilt from the day's calendar parts and the hour,
                        // dropping any time part of from.
                        Date = new DateTime(e.Year, e.Month, e.Day, h, 0, 0),
                        Value = durGroup.Sum(u => u.Value) + uu
                    })
                .ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
        }

        /// <summary>
        /// Mean UserCount per desktop group for each hour of each day in the range, without
        /// combining groups.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageHourlyActiveSessionCountTrend(
            DateTime from,
            DateTime to,
            List<Guid> desktopGroupIds)
        {
           // The grouping key includes the desktop group, so each item's value belongs to one
           // group.
           var durationGrouping = this.SessionCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, Date = DbFunctions.TruncateTime(r.Minute), r.Minute.Hour, r.UserCount })
                .GroupBy(u => new
                {
                    u.Id,
                    u.Hour,
                    u.Date
                })
                .Select(r => new
                {
                    DesktopGroupId = r.Key.Id,
                    GroupHour = r.Key.Hour,
                    GroupDate = r.Key.Date,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // Slots are (days + 1) × 24. A slot matching several groups yields one item per group
            // with the same date, and a slot with none yields one item with a null value. Day
            // slots come from from.AddDays(d) and must equal GroupDate exactly, so a from with a
            // time part matches no rows.
            return (from d in Enumerable.Range(0, to.Subtract(@from).Days + 1)
                    let e = @from.AddDays(d)
                    from h in Enumerable.Range(0, 24)
                    let durGroup =
                        from g in durationGrouping
                        where g.GroupDate == e && g.GroupHour == h
                        select g
                    from dg in durGroup.DefaultIfEmpty()
                    select new
                    {
                        Date = new DateTime(e.Year, e.Month, e.Day, h, 0, 0),
                        Value = dg?.Value ?? (double?)null
                    })
                .ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
        }

        /// <summary>
        /// Daily average logon duration from the session summary rows, each day paired with step
        /// durations taken from that day's rows.
        /// </summary>
        public IEnumerable<LogOnDurationTrendItem> GetLogonSummaryDurationTrend(
            DateTime from,
            DateTime to,
            List<Guid> desktopGroupIds)
        {
            // Rows are keyed by SummaryDate.Date. The day's value is summed Duration over summed
            // LogOns, truncated toward zero, and a NaN result becomes null after materializing.
            var durationGrouping = this.SessionSummary(from, to, desktopGroupIds)
                .Select(x => new
                {

                    SummaryDate = x.SummaryDate.Date,
                    Duration = x.TotalDuration,
                    LogOns = x.TotalLogOnCount,
                    VmStart = x.VMStartDuration,
                    Brokering = x.BrokeringDuration,
                    Hdx = x.HdxDuration,
                    Authentication = x.AuthenticationDuration,
                    Gpo = x.GpoDuration,
                    LogonScripts = x.LogOnScriptsDuration,
                    ProfileLoad = x.ProfileLoadDuration,
                    Interactive = x.InteractiveDuration

                })
                .GroupBy(u => u.SummaryDate)
                .Select(r => new
                {
                    Time = r.Key,
                    Duration = Math.Truncate(r.Sum(u => u.Duration) / r.Sum(u => u.LogOns))
                })
                .ToList()
                .Select(
                    r => new LogOnDurationTrendItem
                    {
                        Date = r.Time,
                        Duration = !double.IsNaN(r.Duration) ? Math.Truncate(r.Duration) : null,
                        Breakdown = new Collection<LogOnStepItem>()
                    })
                .ToList();

            // For each day, SessionSummary is queried again and filtered to that day's rows. Each
            // matching row produces its own item, so a day with three summary rows appears three
            // times, with the same Total but each row's own step durations. The query is lazy, and
            // the inner SessionSummary call runs once per day on every enumeration.
            var logOnDurationGroupedByTime = (from lt in durationGrouping
                                              let sGroup = this.SessionSummary(@from, to, desktopGroupIds).Where(s => s.SummaryDate.Date == lt.Date)
                                            from sg in sGroup.DefaultIfEmpty()
                                            select new LogOnDurationTrendItem
                                            {
                                                Date = lt.Date,
                                                Duration = lt.Duration,
                                                Breakdown = new Collection<LogOnStepItem>
                                            {
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = lt.Duration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Brokering, Duration = sg == null ? null : sg.BrokeringDuration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.VMStart, Duration = sg == null ? null : sg.VMStartDuration },
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Hdx, Duration = sg == null ? null : sg.HdxDuration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = sg == null ? null : sg.AuthenticationDuration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Gpos, Duration = sg == null ? null : sg.GpoDuration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = sg == null? null : sg.LogOnScriptsDuration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.ProfileLoad, Duration = sg == null? null : sg.ProfileLoadDuration},
                                                new LogOnStepItem {LogOnStep = (int)LogOnStep.Interactive, Duration = sg == null? null : sg.InteractiveDuration}
                                            }
                                            });
            return logOnDurationGroupedByTime;
        }

        /// <summary>
        /// Total logons per day from the session summary rows; only days with rows appear.
        /// </summary>
        public IEnumerable<TrendItem> GetLogonSummaryCountTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // SummaryDate.Date drops the time of day, so all of a day's rows across desktop groups
            // are summed together.
            var durationGrouping = this.SessionSummary(from, to, desktopGroupIds)
                .Select(x => new
                {
                    SummaryDate = x.SummaryDate.Date,
                    LogOnCount = x.TotalLogOnCount
                })
                .GroupBy(u => u.SummaryDate)
                .Select(r => new
                {
                    Time = r.Key,
                    Sessions = r.Sum(u => u.LogOnCount)
                })
                .ToList()
                .Select(
                    r => new TrendItem
                    {
                        Date = r.Time,
                        Value = r.Sessions,
                    })
                .ToList();

            return durationGrouping;
        }

        /// <summary>
        /// Daily session-count series like the summary variant, but the per-group means are taken
        /// per exact Minute value and then grouped to days in memory.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageSessionCountTrend(
            DateTime from, 
            DateTime to, 
            List<Guid> desktopGroupIds)
        {

            // Per-group mean UserCount over the unique-user rows.
            var uniqueUserCountGrouping = this.UniqueUserCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, r.UserCount })
                .GroupBy(u => u.Id)
                .Select(r => new
                {
                    DesktopGroupId = r.Key,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // Grouping on the raw Minute keeps every distinct timestamp separate, so each mean
            // covers the rows of one group at one instant.
            var durationGrouping = this.SessionCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, r.Minute, r.UserCount})
                .GroupBy(u => new
                {
                    u.Id,
                    u.Minute
                })
                .Select(r => new
                {
                    DesktopGroupId = r.Key.Id,
                    Time = r.Key.Minute,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();

            // In memory, the per-minute means are summed per calendar day. MachinesCount sums the
            // same values and so equals Value.
            var durationByHourGrouping = durationGrouping
                .GroupBy(u => u.Time.Date)
                .Select(r => new
                {
                    Date = r.Key,
                    Value = r.Sum(u => u.Value),
                    MachinesCount = durationGrouping.Where(dg => dg.Time.Date == r.Key).Select(dg => dg.Value).Sum(dg => dg),
                })
                .ToList();

            // Days start from from.Date, so the time of from does not affect matching. Each day
            // yields one row per unique-user group, or a single row with uu = 0 when there are
            // none.
            return (from h in Enumerable.Range(0, to.Subtract(@from).Days + 1)
                    let j = @from.Date.AddDays(h)
                    let durGroup =
                        from g in durationByHourGrouping
                        where g.Date == j
                        select new { g.Value, g.MachinesCount }
                    let uniqueGroup =
                        from g in uniqueUserCountGrouping
                        where g.DesktopGroupId != null
                        select g
                    from uug in uniqueGroup.DefaultIfEmpty()
                    let uu =
                            uug != null
                            ? uug.Value * durGroup.Sum(u => u.Value) / durGroup.Sum(u => u.MachinesCount)
                            : 0
                    select new
                    {
                        // Value adds the day's summed means and uu, which reduces to the group's
                        // unique-user mean when the day's sum is non-zero.
                        Date = j,
                        Value = durGroup.Sum(u => u.Value) + uu
                    })
                .ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
        }

        /// <summary>
        /// Returns 24 hour-of-day items that combine every day of the range with the term of a
        /// single unique-user group.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageSessionCountTrendForHourOfDay(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // Per-group mean UserCount over the unique-user rows.
            var uniqueUserCountGrouping = this.UniqueUserCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, r.UserCount })
                .GroupBy(u => u.Id)
                .Select(r => new
                {
                    DesktopGroupId = r.Key,
                    Value = r.Average(u => u.UserCount)
                })
                .ToList();
            // Means per desktop group, truncated date and hour.
            var durationGrouping = this.SessionCounts(from, to)
                .Where(r => desktopGroupIds.Contains(r.DesktopGroup.Id))
                .Select(r => new { r.DesktopGroup.Id, Date = DbFunctions.TruncateTime(r.Minute), r.Minute.Hour,r.UserCount })
                .GroupBy(u => new
                {
                    u.Id,
                    u.Date,
                    u.Hour
                })
                .Select(r => new
                {
                    DesktopGroupId = r.Key.Id,
                    Time = r.Key.Date,
                    Hour = r.Key.Hour,
                    Value = r.Average(u => u.UserCount),
                })
                .ToList();
            // Sums per date and hour. MachinesCount equals Value because it sums the same means.
            var durationByHourGrouping = durationGrouping
                .GroupBy(u => new { u.Time, u.Hour })
                .Select(r => new
                {
                    Date = r.Key.Time,
                    Hour = r.Key.Hour,
                    Value = r.Sum(u => u.Value),
                    MachinesCount = durationGrouping.Where(dg => dg.Time == r.Key.Time && dg.Hour == r.Key.Hour).Select(dg => dg.Value).Sum(dg => dg),
                })
                .ToList();

            // For each hour 0 to 23, every date's combined row for that hour is gathered, and
            // these lists are materialized before the per-hour work below.
            return (from h in Enumerable.Range(0, 24)
                    let hourJoin = from g in durationByHourGrouping
                                    where g.Hour == h
                                    select g
                    select new { GroupByDate = h, Grp = hourJoin }).ToList()
                .Select(d =>
                {
                    // Values from all dates for this hour are added together, so a range of three
                    // days adds three daily sums.
                    var durGroup =
                        from grp in d.Grp
                        select new { grp.Value, grp.MachinesCount };
                    // Keeps the group id so that one unique-user row can be chosen below.
                    var uniqueGroup =
                        from g in uniqueUserCountGrouping
                        where g.DesktopGroupId != null
                        select new { g.DesktopGroupId, g.Value };
                    // Builds one candidate per unique-user group, each adding that group's mean
                    // times the hour's ratio. With no such groups, a single candidate has uu = 0
                    // and a null group id.
                    var v =
                        from uug in uniqueGroup.DefaultIfEmpty()
                        let uu =
                            uug != null
                                ? uug.Value * durGroup.Sum(u => u.Value) / durGroup.Sum(u => u.MachinesCount)
                                : 0
                        select new
                        {
                            // Stamped on from's day with the bucket hour.
                            Date = new DateTime(@from.Year, @from.Month, @from.Day, d.GroupByDate, 0, 0),
                            Value = durGroup.Sum(u => u.Value) + uu,
                            DesktopGroupId = uug?.DesktopGroupId
                        };
                    // Keeps the candidate with the highest DesktopGroupId, so exactly one item per
                    // hour reaches the result.
                    return v.OrderByDescending(u => u.DesktopGroupId).FirstOrDefault();
                }).Select(d => new TrendItem
                {
                    Date = d.Date, Value = d.Value
                });
        }

        /// <summary>
        /// Average logons per machine for each hour of each day in the range.
        /// </summary>
        public IEnumerable<TrendItem> GetAverageLogonCountByHour(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {

            // Groups on the date and hour of SummaryDate and sums across desktop groups. The
            // double cast keeps the division floating-point.
            var durationByHastyGrouping = this.OneHourDataSummary(from, to, desktopGroupIds)
                .Select(r => new { r.DesktopGroup, r.SummaryDate, r.TotalLogOnCount, r.NumberOfMachines })
                .GroupBy(u => new { u.SummaryDate.Date, u.SummaryDate.Hour })
                .Select(r => new
                {
                    Time = r.Key.Date,
                    Hour = r.Key.Hour,
                    Value = (double)r.Sum(u => u.TotalLogOnCount) / r.Sum(u => u.NumberOfMachines),
                    MachinesCount = r.Sum(u => u.NumberOfMachines),
                })
                .ToList();

            // The frame is (days + 1) × 24 slots. Day slots from from.AddDays(d) must equal the
            // date key exactly, and slots without rows get a null value.
            return (from d in Enumerable.Range(0, to.Subtract(@from).Days + 1)
                    let e = @from.AddDays(d)
                    from h in Enumerable.Range(0, 24)
                    let durGroup =
                        from g in durationByHastyGrouping
                        where g.Time == e && g.Hour == h
                        select g
                    from dg in durGroup.DefaultIfEmpty()
                    select new
                    {
                        Date = new DateTime(e.Year, e.Month, e.Day, h, 0, 0),
                        Value = dg?.Value ?? (double?)null
                    })
                .ToList()
                .Select(d => new TrendItem
                {
                    Date = d.Date,
                    Value = d.Value
                });
        }

        /// <summary>
        /// Failure codes seen in the range, each with its failure count and a single-point failure
        /// ratio.
        /// </summary>
        public IEnumerable<ConnectionFailureTrend> GetConnectionFailureTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            // Lookup of every known desktop group by id. When desktop groups are requested, each
            // failure row's group is looked up here, and an id missing from this dictionary makes
            // the indexer throw KeyNotFoundException.
            var fID = this.DynamicDataLookupsDatabase.DesktopGroups.ToDictionary(d => d.Id);
            // Rows are materialized first, then filtered in memory. With an empty list, the group
            // becomes Guid.Empty and every row passes; otherwise only rows of the requested groups
            // pass. Distinct followed by grouping by code leaves the list of distinct codes.
            var failureCodeGroups = this.ConnectionFailureCount(from, to)
                .ToList()
                .Select(
                    o => new
                    {
                        o.ConnectionFailureCode,
                        DesktopGroup =
                            desktopGroupIds.Count > 0
                            ? fID[o.DesktopGroup].Id
                            : Guid.Empty
                    })
                .Where(o =>
                    desktopGroupIds.Count == 0
                    || (o.DesktopGroup != Guid.Empty && desktopGroupIds.Contains(o.DesktopGroup)))
                .Distinct()
                .GroupBy(o => o.ConnectionFailureCode)
                .Select(g => g.Key)
                .ToList();

            // The same rows are read again with the same filter, and failure and total connection
            // counts are summed per code. PercentageFailure is a fraction, not scaled by 100: 5
            // failures out of 200 connections give 0.025, and a code with no connections gets 0.
            var failureCodeGroupCounts = this.ConnectionFailureCount(from, to)
                .ToList()
                .Select(o => new
                {
                    o.ConnectionFailureCode,
                    o.ConnectionFailureCount,
                    o.TotalConnectionCount,
                    DesktopGroup = desktopGroupIds.Count > 0 ? fID[o.DesktopGroup].Id : Guid.Empty})
                .Where(o =>
                    desktopGroupIds.Count == 0
                    || (o.DesktopGroup != Guid.Empty && desktopGroupIds.Contains(o.DesktopGroup)))
                .GroupBy(
                    u => u.ConnectionFailureCode,
                    (key, g) => new
                    {
                        ConnectionFailureCode = key,
                        ConnectionFailureCount = g.Sum(d => d.ConnectionFailureCount),
                        TotalConnectionCount = g.Sum(d => d.TotalConnectionCount)
                    })
                .Select(
                    o => new
                    {
                        o.ConnectionFailureCode,
                        o.ConnectionFailureCount,
                        PercentageFailure = 
                            o.TotalConnectionCount > 0
                            ? (double)o.ConnectionFailureCount / (double)o.TotalConnectionCount
                            : 0
                    }).ToList();

            // Left join from the code list onto the counts, where a code without a counts entry
            // gets an empty breakdown and zero failures. Each code otherwise gets one TrendItem
            // dated from. Codes are ordered by total failures, highest first.
            return (
                from failureCode in failureCodeGroups
                join failureCounts in failureCodeGroupCounts on failureCode equals failureCounts.ConnectionFailureCode into codesWithData
                from codeWithData in codesWithData.DefaultIfEmpty()
                select new ConnectionFailureTrend
                {
                    ConnectionFailureCode = failureCode,
                    Breakdown =
                        codeWithData == null
                        ? new List<TrendItem>()
                        : new List<TrendItem>
                        {
                            new TrendItem
                            {
                                Date = @from,
                                Value = codeWithData.PercentageFailure
                            }
                        },
                    TotalFailureCount = codeWithData == null ? 0 : codeWithData.ConnectionFailureCount
                })
                .OrderByDescending(x => x.TotalFailureCount);
        }

        /// <summary>
        /// Connection failure log entries for the range, each paired with its Category value.
        /// </summary>
        public List<KeyValuePair<Monitor.Model.V2.FailureLogSummary, int>> GetConnectionFailureDetails(DateTime from, DateTime to, List<Guid> desktopGroupIds, string failureCode)
        {
            // The desktop-group overload is used only when groups are requested; an empty list
            // reads failures for all groups.
            var failureLog = desktopGroupIds.Count > 0 
                ? this.ConnectionFailureDetails(from, to, desktopGroupIds)
                : this.ConnectionFailureDetails(from, to);

            // Grouping on every projected field collapses identical rows into one entry. A null
            // ConnectedMachineId gives a null machine, and a null DesktopGroup gives a null group
            // object with DesktopGroupId set to Guid.Empty. The anonymous results are materialized
            // before the key-value pairs are built in memory.
            return 
                failureLog
                .GroupBy(fl => new
                {
                    fl.FailureLogId,
                    fl.UserId,
                    fl.ConnectedMachineId,
                    fl.ConnectedWithHCD,
                    fl.AutoLaunchDesktop,
                    fl.UserSid,
                    fl.FailurePhaseEnum,
                    fl.FailureCategoryEnum,
                    fl.FailureCode,
                    fl.StartDate,
                    fl.EndDate,
                    fl.SessionId,
                    fl.ApplicationName,
                    fl.ApplicationInstance,
                    fl.ApplicationOwner,
                    fl.ProcessNames,
                    fl.DesktopGroup,
                    fl.Category
                })
                .Select(
                    sessGroup =>
                    new
                    {
                        failureLog = new Monitor.Model.V2.FailureLogSummary
                        {
                            FailureLogId = sessGroup.Key.FailureLogId,
                            User = new UserDataTransfer
                            {
                                Id = sessGroup.Key.UserId,
                                Sid = sessGroup.Key.UserSid
                            },
                            ConnectedMachine =
                                sessGroup.Key.ConnectedMachineId != null
                                    ? new MachineDataTransfer {Id = (Guid) sessGroup.Key.ConnectedMachineId}
                                    : null,
                            ConnectedWithHCD = sessGroup.Key.ConnectedWithHCD,
                            AutoLaunchDesktop = sessGroup.Key.AutoLaunchDesktop,
                            FailurePhaseEnum = sessGroup.Key.FailurePhaseEnum,
                            FailureCategoryEnum = sessGroup.Key.FailureCategoryEnum,
                            FailureCode = sessGroup.Key.FailureCode,
                            StartDate = sessGroup.Key.StartDate,
                            EndDate = sessGroup.Key.EndDate,
                            SessionId = sessGroup.Key.SessionId,
                            ApplicationName = sessGroup.Key.ApplicationName,
                            ApplicationInstance = sessGroup.Key.ApplicationInstance,
                            ApplicationOwner = sessGroup.Key.ApplicationOwner,
                            ProcessNames = sessGroup.Key.ProcessNames,
                            DesktopGroup =
                                sessGroup.Key.DesktopGroup != null
                                    ? new DesktopGroup {Id = (Guid) sessGroup.Key.DesktopGroup}
                                    : null,
                            DesktopGroupId = sessGroup.Key.DesktopGroup ?? Guid.Empty
                        },
                        sessGroup.Key.Category
                    })
                .ToList()
                .Select(fl => new KeyValuePair<Monitor.Model.V2.FailureLogSummary, int>(fl.failureLog, fl.Category))
                .ToList();
        }

        /// <summary>
        /// Counts of failures with a given code per desktop group, listed for every known group.
        /// </summary>
        public IEnumerable<DesktopGroupBreakdown> GetLogonFailureBreakdown(DateTime from, DateTime to, List<Guid> desktopGroupIds, string failureCode)
        {
            // As in the details query, the group-filtered source is used only when groups are
            // requested.
            var failureDetails = desktopGroupIds.Count > 0 
                ? this.ConnectionFailureDetails(from, to, desktopGroupIds) 
                : this.ConnectionFailureDetails(from, to);

            // The code is matched by comparing the string form of FailureCode with failureCode.
            // Rows without a desktop group are dropped before counting per group.
            var failureCountsGroup = failureDetails
                .Where(r => r.FailureCode.ToString() == failureCode && r.DesktopGroup != null)
                .GroupBy(r => r.DesktopGroup)
                .Select(g => new DesktopGroupBreakdown
                {
                    DesktopGroup = new DesktopGroupDataTransfer { Id = g.Key.Value },
                    Count = g.Count()
                })
                .ToList();

            // All desktop groups are listed whatever ids were requested, so groups outside the
            // request appear with a count of zero.
            var desktopGroups = this.DynamicDataLookupsDatabase.DesktopGroups
                .Select(d => new DesktopGroupDataTransfer { Id = d.Id, Name = d.Name })
                .ToList();

            // Ordered by count, highest first, then by group name, so groups with equal counts,
            // including all the zero ones, are sorted by name.
            return (from dg in desktopGroups
                    join failureCounts in failureCountsGroup on dg.Id equals failureCounts.DesktopGroup.Id into groupsWithData
                    from failureJoined in groupsWithData.DefaultIfEmpty()
                    orderby (failureJoined == null ? 0 : failureJoined.Count) descending, dg.Name
                    select new DesktopGroupBreakdown { Count = failureJoined == null ? 0 : failureJoined.Count, DesktopGroup = dg }).ToList();
        }

        /// <summary>
        /// Sessions per day from the session summary rows; only days with rows appear.
        /// </summary>
        public IEnumerable<TrendItem> GetSuccessfulSessionCount(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {

            // SessionCount is summed per calendar day across desktop groups, and a NaN sum becomes
            // null before the trend items are built.
            var durationGrouping = this.SessionSummary(from, to, desktopGroupIds)
                .Select(x => new
                {

                    SummaryDate = x.SummaryDate.Date,
                    SessionCount = x.SessionCount
                })
                .GroupBy(u => u.SummaryDate)
                .Select(
                    r => new
                    {
                        Time = r.Key,
                        Sessions = r.Sum(u => u.SessionCount)
                    })
                .ToList()
                .Select(
                    r => new
                    {
                        Date = r.Time,
                        Value = double.IsNaN(r.Sessions) ? (double?)null : r.Sessions
                    })
                .ToList()
                .Select(r => new TrendItem
                {
                    Date = r.Date,
                    Value = r.Value
                });
            return durationGrouping;
        }

        /// <summary>
        /// Daily connection-failure ratio from the session summary rows.
        /// </summary>
        public IEnumerable<TrendItem> GetPercentageConnectionFailureTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {

            // Each row's ratio is TotalConnectionFailuresCount over SessionCount, or 0 when
            // SessionCount is not positive. The day's value adds up these per-row ratios instead
            // of dividing the day's totals, and a NaN sum becomes null.
            var durationGrouping = this.SessionSummary(from, to, desktopGroupIds)
                .Select(x => new
                {

                    SummaryDate = x.SummaryDate.Date,
                    PercentageFailure = x.SessionCount> 0? x.TotalConnectionFailuresCount / x.SessionCount:0
                })
                .GroupBy(u => u.SummaryDate)
                .Select(
                    r => new
                    {
                        Time = r.Key,
                        Failures = r.Sum(u => u.PercentageFailure)
                    })
                .ToList()
                .Select(
                    r => new
                    {
                        Date = r.Time,
                        Value = double.IsNaN(r.Failures) ? (double?)null : r.Failures
                    })
                .ToList()
                .Select(r => new TrendItem
                {
                    Date = r.Date,
                    Value = r.Value
                });

            return durationGrouping;
        }
    }
}
