/*
 * Builds an average logon duration trend from stored session activity summaries, bucketed by hour
 * of day, day of week, month or year. Both the summary rows and the connection rows pass through
 * the delegated admin filter first. When the caller asks for "Breakdown", the summary rows are
 * left-joined in memory to per-slot aggregates of first-time connections. That join replaces their
 * totals and adds an average for each logon step. The chosen interval then groups the rows,
 * averages them per bucket and fills every bucket in the range, using empty ones where there is no
 * data. The finished list is returned wrapped as an IQueryable.
 */
namespace Obrotro.Monitor.Repository.V2
{
    #region using statements
    using Obrotro.Monitor.Model.V2;
    using Obrotro.Monitor.Repository.V2.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Entity;
    using System.Linq;
    #endregion using statements

    public partial class SessionRepository : BaseRepository
    {


        /// <summary>
        /// Gets logOnDuration average trend for an interval
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="groupByInterval">Interval to group by: time of day, day of week, month or year.</param>
        /// <param name="desktopGroups">Desktop group to filter on. If empty, no desktop group filter will be applied.</param>
        /// <param name="propertiesToLoad">Telling the repo what properties are expected to be loaded into the returned object.</param>
        /// <returns>List of items representing trend</returns>
        public IQueryable<GroupedLogOnDurationTrendItem> GetLogOnDurationAverageTrend(
           DateTime startDate,
           DateTime? endDate,
           VShared.GroupByInterval groupByInterval,
           Collection<Guid> desktopGroups, string[] propertiesToLoad)
        {
            // Both checks run before any query is built, so invalid dates or an out-of-range
            // interval value stop the call before the database is touched.
            VShared.ValidationHelper.ValidateStartEndDates(startDate, endDate);
            VShared.ValidationHelper.ValidateEnum(typeof(VShared.GroupByInterval), (int)groupByInterval);

            // The summary query below is bounded by queryStartDate and queryEndDate, while the
            // connection query uses the raw startDate and endDate. queryEndDate also sets the last
            // year produced by the Year case.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, 1);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, 1);
            // Granularity selects which summary rows are read. It also decides how connection
            // start times are truncated so their keys match SummaryDate.
            int granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            // At daily or coarser granularity, hourToQuery does two jobs: it filters summary rows
            // to one hour of the day and it shifts the day truncation of connection start times.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            #region set up query

            // The date bounds are inclusive. Keeping only rows with TotalLogOnCount above zero
            // means the per-row division by TotalLogOnCount in each case below never divides by
            // zero. The hour filter applies only at daily or coarser granularity; finer rows pass
            // whatever their hour. An empty desktopGroups collection lets every desktop group
            // through.
            IQueryable<SessionActivitySummary> sessionActivitySummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate <= queryEndDate)
                .Where(summary => summary.TotalLogOnCount > 0)
                .Where(summary => summary.Granularity == granularity)
                .Where(summary => (summary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY))
                .Where(summary => desktopGroups.Contains(summary.DesktopGroup.Id) || desktopGroups.Count == 0);

            // This projection has the same property names, order and types as the select inside
            // the Breakdown join. C# merges them into one anonymous type, which is what lets the
            // join result be assigned back to this variable. Step durations start as null, so
            // without Breakdown every step average except the pre-brokering one comes out null.
            var logOnDurationSummaries = sessionActivitySummaries.Select(summary => new
            {
                summary.SummaryDate,
                TotalDuration = summary.TotalLogOnDuration,
                summary.TotalLogOnCount,
                BrokeringDuration = (double?)null,
                VMStartDuration = (double?)null,
                HdxDuration = (double?)null,
                AuthenticationDuration = (double?)null,
                GpoDuration = (double?)null,
                LogOnScriptsDuration = (double?)null,
                ProfileLoadDuration = (double?)null,
                InteractiveDuration = (double?)null,
            });

            // This is an exact, case-sensitive string match on the array. A null propertiesToLoad
            // throws here, because Enumerable.Contains rejects a null source.
            if (propertiesToLoad.Contains("Breakdown"))
            {
                // This query only loads single connections before aggegating the info because the aggregate would consider a reconnects to be 'in one attempt' 
                //          even though it may have happened hours after the initial logon.
                var singleConnections = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                    .Where(logonConnection => logonConnection.InteractiveEndDate >= startDate && (endDate == null || logonConnection.LogOnStartDate <= endDate))
                    .Where(logonConnection => logonConnection.InteractiveEndDate.HasValue)
                    .Where(logonConnection => logonConnection.LogOnStartDate.HasValue)
                    .Where(logonConnection => logonConnection.IsReconnect == false)
                    .Where(logonConnection => logonConnection.Session.LifecycleState != 2)
                    .Where(logonConnection => logonConnection.Session.LifecycleState != 3)
                    .Where(logonConnection => desktopGroups.Contains(logonConnection.Session.Machine.DesktopGroup.Id) || desktopGroups.Count == 0);

                // Date is safe to read with .Value because only connections with a LogOnStartDate
                // survive the filter. The connection filter keeps those whose interactive end is
                // on or after startDate and whose logon start is on or before endDate, or any
                // start when endDate is null. Each step duration is a millisecond difference,
                // which is null when either endpoint is null. The group averages later skip those
                // nulls rather than counting them as zero.
                var singleConnectionSummaries = singleConnections.Select(logonConnection => new
                {
                    Date = logonConnection.LogOnStartDate.Value,
                    TotalDuration = (int?)logonConnection.Session.LogOnDuration,
                    logonConnection.BrokeringDuration,
                    VMStartDuration = DbFunctions.DiffMilliseconds(logonConnection.VMStartStartDate, logonConnection.VMStartEndDate),
                    HdxDuration = DbFunctions.DiffMilliseconds(logonConnection.HdxStartDate, logonConnection.HdxEndDate),
                    logonConnection.AuthenticationDuration,
                    GpoDuration = DbFunctions.DiffMilliseconds(logonConnection.GpoStartDate, logonConnection.GpoEndDate),
                    LogOnScriptsDuration = DbFunctions.DiffMilliseconds(logonConnection.LogOnScriptsStartDate, logonConnection.LogOnScriptsEndDate),
                    ProfileLoadDuration = DbFunctions.DiffMilliseconds(logonConnection.ProfileLoadStartDate, logonConnection.ProfileLoadEndDate),
                    InteractiveDuration = DbFunctions.DiffMilliseconds(logonConnection.InteractiveStartDate, logonConnection.InteractiveEndDate)
                });

                // Each connection's start time is truncated to the same slot as the summary rows,
                // so the keys can be joined to SummaryDate. The hour is kept only below daily
                // granularity and the minute only below hourly. At daily granularity the time is
                // moved back by hourToQuery hours, truncated to the day and moved forward again,
                // so it lands on the daily slot's start hour. For example, 10:47 becomes 10:00
                // at hourly granularity and 00:00 at daily granularity when hourToQuery is 0.
                // These DbFunctions return a nullable DateTime, which is why the join casts
                // SummaryDate to DateTime?.
                var intervalAverages = singleConnectionSummaries.GroupBy(x => granularity < Granularity.GRANULARITY_DAY ? DbFunctions.CreateDateTime(x.Date.Year, x.Date.Month, x.Date.Day, x.Date.Hour, granularity < Granularity.GRANULARITY_HOUR ? x.Date.Minute : 0, 0) : DbFunctions.AddHours(DbFunctions.TruncateTime(DbFunctions.AddHours(x.Date, -hourToQuery)), hourToQuery))
                    .Select(intervalGroup => new
                    {
                        SummaryDate = intervalGroup.Key,
                        TotalDuration = (double)intervalGroup.Sum(y => y.TotalDuration),
                        TotalLogOnCount = intervalGroup.Count(),
                        BrokeringDuration = (double?)intervalGroup.Average(y => y.BrokeringDuration),
                        VMStartDuration = (double?)intervalGroup.Average(y => y.VMStartDuration),
                        HdxDuration = (double?)intervalGroup.Average(y => y.HdxDuration),
                        AuthenticationDuration = (double?)intervalGroup.Average(y => y.AuthenticationDuration),
                        GpoDuration = (double?)intervalGroup.Average(y => y.GpoDuration),
                        LogOnScriptsDuration = (double?)intervalGroup.Average(y => y.LogOnScriptsDuration),
                        ProfileLoadDuration = (double?)intervalGroup.Average(y => y.ProfileLoadDuration),
                        InteractiveDuration = (double?)intervalGroup.Average(y => y.InteractiveDuration)
                    });

                // Both sides are materialized with ToList, so this left join runs in memory. A
                // summary row with no matching group keeps its own totals and gets null steps. A
                // group with no summary row at the same SummaryDate is dropped. Because GroupBy
                // keys are distinct, each summary row matches at most one group, so rows are
                // neither lost nor duplicated.
                logOnDurationSummaries = (from x in logOnDurationSummaries.ToList()
                                          join y in intervalAverages.ToList() on (DateTime?)x.SummaryDate equals y.SummaryDate into yGroup
                                          from z in yGroup.DefaultIfEmpty()
                                          select new
                                          {
                                              // SummaryDate always comes from the summary row, but
                                              // when a group matches, both totals come from the
                                              // connections. For example, a slot with 9000 ms over
                                              // 3 logons, matched to two connections of 4000 and
                                              // 5000 ms, becomes 9000 ms over 2 logons, and its
                                              // row average rises from 3000 to 4500.
                                              x.SummaryDate,
                                              TotalDuration = z == null ? x.TotalDuration : z.TotalDuration,
                                              TotalLogOnCount = z == null ? x.TotalLogOnCount : z.TotalLogOnCount,
                                              BrokeringDuration = z == null ? null : z.BrokeringDuration,
                                              VMStartDuration = z == null ? null : z.VMStartDuration,
                                              HdxDuration = z == null ? null : z.HdxDuration,
                                              AuthenticationDuration = z == null ? null : z.AuthenticationDuration,
                                              GpoDuration = z == null ? null : z.GpoDuration,
                                              LogOnScriptsDuration = z == null ? null : z.LogOnScriptsDuration,
                                              ProfileLoadDuration = z == null ? null : z.ProfileLoadDuration,
                                              InteractiveDuration = z == null ? null : z.InteractiveDuration
                                          }).AsQueryable();
            }

            #endregion set up query

            // A groupByInterval value that matches none of the cases leaves this empty list as the
            // result.
            var trendData = new List<GroupedLogOnDurationTrendItem>();
            switch (groupByInterval)
            {
                // Without Breakdown, the grouping below runs against the database query. With
                // Breakdown, it runs over the in-memory list wrapped by AsQueryable.
                case VShared.GroupByInterval.TimeOfDay:
                    {
                        // Value is the plain mean of each row's own average, not weighted by logon
                        // count. For example, rows of 6000 ms over 2 logons and 1000 ms over 1
                        // logon give (3000 + 1000) / 2 = 2000, not 7000 / 3 ≈ 2333. Each step
                        // average is likewise a mean of the per-row step averages, and rows whose
                        // step is null are ignored.
                        trendData = logOnDurationSummaries.GroupBy(d => d.SummaryDate.Hour).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                        {
                            GroupByDate = dGroup.Key,
                            Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                            Breakdown = new Collection<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                   // This duration uses the same expression as the item's Value,
                                   // so the pre-brokering step always equals the bucket's overall
                                   // average.
                                   LogOnStep = ((int)Model.Enums.LogOnStep.PreSessionBrokering),
                                   Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)  // this has to be done becuase the filtered summary does not have an equal breakdown to the fetched logon summary points
                                },
                                new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Brokering),
                                   Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.VmStart),
                                   Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Hdx),
                                   Duration = dGroup.Average(x => x.HdxDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Authentication),
                                   Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                               new LogOnStepItem
                                {
                                    LogOnStep = ((int)Model.Enums.LogOnStep.ProfileLoad),
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                               new LogOnStepItem
                                {
                                    LogOnStep = ((int)Model.Enums.LogOnStep.Gpo),
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.LogonScript),
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Interactive),
                                   Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                        }).ToList();

                        // Driving the left join from 0 to 23 always yields 24 items in hour order.
                        // Hours without data get a null Value and an empty Breakdown rather than
                        // being omitted.
                        trendData = (from h in Enumerable.Range(0, 24).ToList()
                                     join r in trendData on h equals r.GroupByDate into hourJoin
                                     from hj in hourJoin.DefaultIfEmpty()
                                     select new GroupedLogOnDurationTrendItem
                                     {
                                         // The hour number is taken from the range, not from the
                                         // matched row, so an empty hour still carries its slot
                                         // number.
                                         GroupByDate = h,
                                         Value = hj == null ? null : hj.Value,
                                         Breakdown = hj == null ? new Collection<LogOnStepItem>() : hj.Breakdown
                                     }).ToList();
                    }
                    // Each case ends with trendData fully materialized, so nothing below runs
                    // against the database.
                    break;
                // The DayOfWeek keys are the .NET enum values, 0 for Sunday through 6 for
                // Saturday, and the padding below relies on that range.
                case VShared.GroupByInterval.DayOfWeek:
                    {
                        // The rows are materialized before grouping, so DayOfWeek is read in
                        // memory rather than inside a LINQ to Entities query. The averages follow
                        // the same unweighted per-row rule as the time-of-day case.
                        trendData = logOnDurationSummaries.ToList().GroupBy(d => d.SummaryDate.DayOfWeek).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                        {
                            GroupByDate = (int)dGroup.Key,
                            Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                            Breakdown = new Collection<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                   // As in the other cases, the order of the step items here is
                                   // the order the Breakdown collection exposes to callers.
                                   LogOnStep = ((int)Model.Enums.LogOnStep.PreSessionBrokering),
                                   Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)  // this has to be done becuase the filtered summary does not have an equal breakdown to the fetched logon summary points
                                },
                                new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Brokering),
                                   Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.VmStart),
                                   Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Hdx),
                                   Duration = dGroup.Average(x => x.HdxDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Authentication),
                                   Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.ProfileLoad),
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                               new LogOnStepItem
                                {
                                    LogOnStep = ((int)Model.Enums.LogOnStep.Gpo),
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.LogonScript),
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Interactive),
                                   Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                        }).ToList();

                        // Joining from 0 to 6 always yields seven items starting with Sunday. Days
                        // without data get a null Value and an empty Breakdown.
                        trendData = (from d in Enumerable.Range(0, 7).ToList()
                                     join r in trendData on d equals r.GroupByDate into dayJoin
                                     from dj in dayJoin.DefaultIfEmpty()
                                     select new GroupedLogOnDurationTrendItem
                                     {
                                         // The integer day comes from the range, so it matches the
                                         // int cast of DayOfWeek used for the group keys above.
                                         GroupByDate = d,
                                         Value = dj == null ? null : dj.Value,
                                         Breakdown = dj == null ? new Collection<LogOnStepItem>() : dj.Breakdown
                                     }).ToList();
                    }
                    // Reaching this point, trendData holds exactly seven items.
                    break;
                // Months are keyed from 0 to 11, so every calendar month shares one bucket
                // whatever its year.
                case VShared.GroupByInterval.Month:
                    {
                        // Subtracting 1 turns the calendar month into a zero-based key, so March
                        // (month 3) becomes 2. That lines the keys up with the 0 to 11 range used
                        // for padding.
                        trendData = logOnDurationSummaries.GroupBy(d => d.SummaryDate.Month - 1).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                        {
                            GroupByDate = dGroup.Key,
                            Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                            Breakdown = new Collection<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                   // Only the bucket key differs from the earlier cases; the step
                                   // list and averaging rule are the same.
                                   LogOnStep = ((int)Model.Enums.LogOnStep.PreSessionBrokering),
                                   Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)  // this has to be done becuase the filtered summary does not have an equal breakdown to the fetched logon summary points
                                },
                                new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Brokering),
                                   Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.VmStart),
                                   Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Hdx),
                                   Duration = dGroup.Average(x => x.HdxDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Authentication),
                                   Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.ProfileLoad),
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                               new LogOnStepItem
                                {
                                    LogOnStep = ((int)Model.Enums.LogOnStep.Gpo),
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.LogonScript),
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Interactive),
                                   Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                        }).ToList();

                        // Joining from 0 to 11 always yields twelve items in month order. Months
                        // without data get a null Value and an empty Breakdown.
                        trendData = (from m in Enumerable.Range(0, 12).ToList()
                                     join r in trendData on m equals r.GroupByDate into monthJoin
                                     from mj in monthJoin.DefaultIfEmpty()
                                     select new GroupedLogOnDurationTrendItem
                                     {
                                         // The zero-based month comes from the range, so callers
                                         // must add 1 to get the calendar month back.
                                         GroupByDate = m,
                                         Value = mj == null ? null : mj.Value,
                                         Breakdown = mj == null ? new Collection<LogOnStepItem>() : mj.Breakdown
                                     }).ToList();
                    }
                    // Reaching this point, trendData holds exactly twelve items.
                    break;
                // Unlike the other cases, the Year keys are real year numbers, so the number of
                // buckets depends on the date range.
                case VShared.GroupByInterval.Year:
                    {
                        // Grouping uses the full year of SummaryDate. Because the summary query is
                        // bounded by queryStartDate and queryEndDate, a year slightly outside
                        // startDate can still form a group here.
                        trendData = logOnDurationSummaries.GroupBy(d => d.SummaryDate.Year).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                        {
                            GroupByDate = dGroup.Key,
                            Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                            Breakdown = new Collection<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                   // The step list and averaging rule repeat the earlier cases
                                   // unchanged, so a new step must be added to all four cases.
                                   LogOnStep = ((int)Model.Enums.LogOnStep.PreSessionBrokering),
                                   Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)  // this has to be done becuase the filtered summary does not have an equal breakdown to the fetched logon summary points
                                },
                                new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Brokering),
                                   Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.VmStart),
                                   Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Hdx),
                                   Duration = dGroup.Average(x => x.HdxDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Authentication),
                                   Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.ProfileLoad),
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                               new LogOnStepItem
                                {
                                    LogOnStep = ((int)Model.Enums.LogOnStep.Gpo),
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.LogonScript),
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                               new LogOnStepItem
                                {
                                   LogOnStep = ((int)Model.Enums.LogOnStep.Interactive),
                                   Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                        }).ToList();

                        // The range runs from startDate.Year through queryEndDate.Year inclusive.
                        // A start in one year and a query end two years later gives a count of 3,
                        // so three buckets. Because the join is driven from this range, any year
                        // group outside it is left out of the result.
                        trendData = (from y in Enumerable.Range(startDate.Year, queryEndDate.Year - startDate.Year + 1).ToList()
                                     join r in trendData on y equals r.GroupByDate into yearJoin
                                     from yj in yearJoin.DefaultIfEmpty()
                                     select new GroupedLogOnDurationTrendItem
                                     {
                                         // The year number comes from the range, so years with no
                                         // summary rows still appear, with a null Value and an
                                         // empty Breakdown.
                                         GroupByDate = y,
                                         Value = yj == null ? null : yj.Value,
                                         Breakdown = yj == null ? new Collection<LogOnStepItem>() : yj.Breakdown
                                     }).ToList();
                    }
                    // Reaching this point, trendData holds one item per year from startDate.Year
                    // through queryEndDate.Year.
                    break;
            }
            // The list is already materialized, so any query composed on the returned IQueryable
            // runs in memory against these items.
            return trendData.AsQueryable();
        }

    }
}
