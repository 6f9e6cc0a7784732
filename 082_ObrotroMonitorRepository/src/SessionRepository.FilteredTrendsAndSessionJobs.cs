/*
 * Reads monitoring data through MonitorContext with Entity Framework queries and turns it into
 * several kinds of result: trend series, session lists, tallies of logon errors, connection
 * failure counts and the jobs linked to one session. Every method that takes a granularity first
 * calls GenerateDateRange. That method clamps the filter dates, moves the start forward to the
 * data access range SecurityFilter reports, converts both ends to UTC and rounds the end with
 * DateTimeRounding. Time-bucketed methods floor each row's minute to a granularity step, shifted
 * by an offset taken from the time zone or the start time. Results are mapped to transfer items in
 * memory, some through Domain converters.
 */
namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Data.Entity;
    using System.Data.SqlClient;
    using System.Linq;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.Exceptions;
    using Obrotro.Monitor.Repository.Properties;
    using Obrotro.Fma.Monitor.BrokerCodes;

    /// <summary>
    /// Sessions specific database access
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Get the logon duration trend for a given time period
        /// </summary>
        /// <param name="resultsFilter">Results filter</param>
        /// <param name="granularity">Interval to use for data segmentation</param>
        /// <returns>LogOnDurationTrend</returns>
        public IEnumerable<GroupedLogOnDurationTrendItem> GetLogOnDurationTrend(IResultsFilter resultsFilter, TimeSpan granularity)
        {
            int hourToQuery;
            DateTime queryStartDate;
            DateTime queryEndDate;
            // The range is clamped, limited by the caller's access level, converted to UTC and its
            // end rounded before any query runs. Every filter below uses these values, not the raw
            // filter dates.
            GenerateDateRange(resultsFilter, granularity, out hourToQuery, out queryStartDate, out queryEndDate);

            // One UTC offset, taken for the filter's time zone at the filter's start date, is used
            // for every row. In the zero-granularity branch it shifts each CreatedDate before the
            // weekday is worked out.
            var offset = DateTimeRange.GetUtcOffset(resultsFilter.RoundToTimeZone, resultsFilter.StartDate);
            var summariesByDate = new List<GroupedLogOnDurationTrendItem>();

            // A positive granularity reads only the optimized table, grouped by its stored
            // DayOfWeek. Zero or negative granularity merges the detail and optimized tables,
            // split at a threshold date, in the else branch.
            if (granularity.TotalMinutes > 0)
            {

                // Only rows with a positive total duration and a positive logon count are kept, so
                // the per-row division by TotalLogOnCount never divides by zero. The HourOfDay
                // test keeps one hour only, the hour before queryEndDate's hour: an end at 14:00
                // selects HourOfDay 13, and an end at midnight compares with -1.
                var basicSummariesByDate = (from s in MonitorContext.SessionMetricDetailOptimized
                                            let minute = s.CreatedDate
                                            where s.CreatedDate >= queryStartDate && s.CreatedDate < queryEndDate &&
                                            s.HourOfDay == (queryEndDate.Hour - 1) &&
                                            (s.TotalLogOnDuration.HasValue && s.TotalLogOnDuration.Value > 0) &&
                                            (s.TotalLogOnCount.HasValue && s.TotalLogOnCount.Value > 0)
                                            group new
                                            {
                                                // Each step total is turned into a per-row mean by
                                                // dividing it by the row's logon count. A null step
                                                // total gives null, which the Average calls below
                                                // skip. Casting to double? first keeps the division
                                                // fractional.
                                                s.CreatedDate,
                                                TotalDuration = (double)s.TotalLogOnDuration.Value,
                                                TotalLogOnCount = s.TotalLogOnCount.Value,
                                                BrokeringDuration = (double?)s.TotalBrokeringDuration / s.TotalLogOnCount,
                                                VMStartDuration = (double?)s.TotalVmStartDuration / s.TotalLogOnCount,
                                                HdxDuration = (double?)s.TotalHdxDuration / s.TotalLogOnCount,
                                                AuthenticationDuration = (double?)s.TotalAuthenticationDuration / s.TotalLogOnCount,
                                                ProfileLoadDuration = (double?)s.TotalProfileLoadDuration / s.TotalLogOnCount,
                                                GpoDuration = (double?)s.TotalGpoDuration / s.TotalLogOnCount,
                                                LogOnScriptsDuration = (double?)s.TotalLogOnScriptsDuration / s.TotalLogOnCount,
                                                InteractiveDuration = (double?)s.TotalInteractiveDuration / s.TotalLogOnCount
                                            }
                                                by s.DayOfWeek
                                                into dGroup
                                                select new GroupedLogOnDurationTrendItem
                                                {
                                                    // Value is a mean of per-row means, not weighted by
                                                    // logon count. Rows with 100 over 2 logons and 30
                                                    // over 1 logon give (50 + 30) / 2 = 40, not 130 / 3.
                                                    // GroupByDate takes the stored DayOfWeek number.
                                                    GroupByDate = (int)dGroup.Key,
                                                    Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                                                    Breakdown = new Collection<LogOnStepItem>
                                                {
                                                    new LogOnStepItem
                                                    {
                                                        // The BrokerAssignment entry repeats the formula
                                                        // used for Value, so it equals the group's overall
                                                        // average. The other eight entries average each
                                                        // step's per-row mean.
                                                        LogOnStep = (int)LogOnStep.BrokerAssignment,
                                                        Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.Brokering,
                                                        Duration = dGroup.Average(x => x.BrokeringDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.VmStart,
                                                        Duration = dGroup.Average(x => x.VMStartDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.Hdx,
                                                        Duration = dGroup.Average(x => x.HdxDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.Authentication,
                                                        Duration = dGroup.Average(x => x.AuthenticationDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.ProfileLoad,
                                                        Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.Gpo,
                                                        Duration = dGroup.Average(x => x.GpoDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.LogonScripts,
                                                        Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                                    },
                                                    new LogOnStepItem
                                                    {
                                                        LogOnStep = (int)LogOnStep.Interactive,
                                                        Duration = dGroup.Average(x => x.InteractiveDuration)
                                                    },
                                                }
                                                });

                // Joining the weekday numbers 0 to 6 against the grouped query runs that query and
                // yields exactly seven items in weekday order. A weekday with no rows gets a null
                // Value and an empty Breakdown.
                summariesByDate.AddRange((from d in Enumerable.Range(0, 7)
                                          join dayJoin in basicSummariesByDate on d equals dayJoin.GroupByDate into dayJoined
                                          from dj in dayJoined.DefaultIfEmpty()
                                          select new GroupedLogOnDurationTrendItem
                                          {
                                              GroupByDate = d,
                                              Value = dj == null ? null : dj.Value,
                                              Breakdown = dj == null ? new Collection<LogOnStepItem>() : dj.Breakdown
                                          }).ToList());
            }
            else
            {
                // True when at least one SessionMetric row was created before the start of the
                // queried range. This decides where the split between the detail table and the
                // optimized table falls.
                var pre2015DataExists = ((from s in MonitorContext.SessionMetric where s.CreatedDate < queryStartDate select s.Id).Any());

                DateTime sessionMetricDetailOptimizedThreshold;
                if (pre2015DataExists)
                {
                    // With earlier data present, rows before this fixed threshold come from
                    // SessionMetricDetail and rows from it onward come from
                    // SessionMetricDetailOptimized.
                    sessionMetricDetailOptimizedThreshold = new DateTime(2015, 1, 5);
                }
                else
                {
                    // Without earlier data the split falls at the range start. The detail query
                    // then needs CreatedDate both at or after the range start and before that same
                    // start, so it returns nothing and all rows come from the optimized table.
                    sessionMetricDetailOptimizedThreshold = queryStartDate;
                }

                // The detail query's lower bound is the later of a fixed floor and the range
                // start, so detail rows older than that floor are never read, even when the range
                // reaches back further.
                DateTime sessionMetricDetailThreshold = (queryStartDate < new DateTime(2014, 11, 1)) ? new DateTime(2014, 11, 1) : queryStartDate;

                // These rows are grouped by weekday after shifting CreatedDate by the time zone
                // offset. The optimized query below groups by its stored DayOfWeek column instead.
                // The weekday is worked out in the database: whole days since a Sunday, modulo 7,
                // give the DayOfWeek number (0 for Sunday).
                DateTime sunday = new DateTime(1900, 1, 7);
                // The offset is passed as whole minutes because DbFunctions.AddMinutes takes an
                // int. A +5:30 zone gives 330; the cast truncates any seconds.
                int offsetMinutes = (int)offset.TotalMinutes;
                // Detail rows must lie at or after the detail lower bound, before the split and
                // before queryEndDate. Because the optimized query starts at the split, the two
                // sources never cover the same time. No HourOfDay filter is applied in this
                // branch.
                var basicSummariesByDateFromSessionMetricDetails = (from s in MonitorContext.SessionMetricDetail
                                                                    let minute = s.CreatedDate
                                                                    where s.CreatedDate >= sessionMetricDetailThreshold && s.CreatedDate < sessionMetricDetailOptimizedThreshold && s.CreatedDate < queryEndDate &&
                                                                    (s.TotalLogOnDuration.HasValue && s.TotalLogOnDuration.Value > 0) &&
                                                                     (s.TotalLogOnCount.HasValue && s.TotalLogOnCount.Value > 0)
                                                                    group new
                                                                        {
                                                                            // Same per-row mean rule as the positive-granularity
                                                                            // query. For the weekday key, a row at 23:30 UTC
                                                                            // with an offset of 330 minutes shifts to 05:00 the
                                                                            // next day, so it counts toward the next weekday.
                                                                            s.CreatedDate,
                                                                            TotalDuration = (double)s.TotalLogOnDuration.Value,
                                                                            TotalLogOnCount = s.TotalLogOnCount.Value,
                                                                            BrokeringDuration = (double?)s.TotalBrokeringDuration / s.TotalLogOnCount,
                                                                            VMStartDuration = (double?)s.TotalVmStartDuration / s.TotalLogOnCount,
                                                                            HdxDuration = (double?)s.TotalHdxDuration / s.TotalLogOnCount,
                                                                            AuthenticationDuration = (double?)s.TotalAuthenticationDuration / s.TotalLogOnCount,
                                                                            ProfileLoadDuration = (double?)s.TotalProfileLoadDuration / s.TotalLogOnCount,
                                                                            GpoDuration = (double?)s.TotalGpoDuration / s.TotalLogOnCount,
                                                                            LogOnScriptsDuration = (double?)s.TotalLogOnScriptsDuration / s.TotalLogOnCount,
                                                                            InteractiveDuration = (double?)s.TotalInteractiveDuration / s.TotalLogOnCount
                                                                        }
                                                                        by DbFunctions.DiffDays(sunday, DbFunctions.AddMinutes(s.CreatedDate, offsetMinutes)) % 7
                                                                        into dGroup
                                                                        select new GroupedLogOnDurationTrendItem
                                                                        {
                                                                            // The remainder becomes an int key. The merge below
                                                                            // pairs it with the optimized query's DayOfWeek key
                                                                            // purely by number.
                                                                            GroupByDate = (int)dGroup.Key,
                                                                            Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                                                                            Breakdown = new Collection<LogOnStepItem>
                                                                                {
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.BrokerAssignment,
                                                                                        Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Brokering,
                                                                                        Duration = dGroup.Average(x => x.BrokeringDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.VmStart,
                                                                                        Duration = dGroup.Average(x => x.VMStartDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Hdx,
                                                                                        Duration = dGroup.Average(x => x.HdxDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Authentication,
                                                                                        Duration = dGroup.Average(x => x.AuthenticationDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.ProfileLoad,
                                                                                        Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Gpo,
                                                                                        Duration = dGroup.Average(x => x.GpoDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.LogonScripts,
                                                                                        Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Interactive,
                                                                                        Duration = dGroup.Average(x => x.InteractiveDuration)
                                                                                    },
                                                                                }
                                                                        });

                // Optimized rows are read from the threshold onward, but only within the queried
                // range.
                var basicSummariesByDateFromSessionMetricDetailsOptimized = (from s in MonitorContext.SessionMetricDetailOptimized
                                                                             let minute = s.CreatedDate
                                                                             where s.CreatedDate >= sessionMetricDetailOptimizedThreshold && s.CreatedDate >= queryStartDate && s.CreatedDate < queryEndDate &&
                                                                             (s.TotalLogOnDuration.HasValue && s.TotalLogOnDuration.Value > 0) &&
                                                                             (s.TotalLogOnCount.HasValue && s.TotalLogOnCount.Value > 0)
                                                                             group new
                                                                                 {
                                                                                     s.CreatedDate,
                                                                                     TotalDuration = (double)s.TotalLogOnDuration.Value,
                                                                                     TotalLogOnCount = s.TotalLogOnCount.Value,
                                                                                     BrokeringDuration = (double?)s.TotalBrokeringDuration / s.TotalLogOnCount,
                                                                                     VMStartDuration = (double?)s.TotalVmStartDuration / s.TotalLogOnCount,
                                                                                     HdxDuration = (double?)s.TotalHdxDuration / s.TotalLogOnCount,
                                                                                     AuthenticationDuration = (double?)s.TotalAuthenticationDuration / s.TotalLogOnCount,
                                                                                     ProfileLoadDuration = (double?)s.TotalProfileLoadDuration / s.TotalLogOnCount,
                                                                                     GpoDuration = (double?)s.TotalGpoDuration / s.TotalLogOnCount,
                                                                                     LogOnScriptsDuration = (double?)s.TotalLogOnScriptsDuration / s.TotalLogOnCount,
                                                                                     InteractiveDuration = (double?)s.TotalInteractiveDuration / s.TotalLogOnCount
                                                                                 }
                                                                                 by s.DayOfWeek
                                                                                 into dGroup
                                                                                 select new GroupedLogOnDurationTrendItem
                                                                                 {
                                                                                     // Value and Breakdown are built exactly as in the
                                                                                     // detail query, so the merge below can pick any step
                                                                                     // by its LogOnStep number from either source.
                                                                                     GroupByDate = (int)dGroup.Key,
                                                                                     Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                                                                                     Breakdown = new Collection<LogOnStepItem>
                                                                                {
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.BrokerAssignment,
                                                                                        Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Brokering,
                                                                                        Duration = dGroup.Average(x => x.BrokeringDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.VmStart,
                                                                                        Duration = dGroup.Average(x => x.VMStartDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Hdx,
                                                                                        Duration = dGroup.Average(x => x.HdxDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Authentication,
                                                                                        Duration = dGroup.Average(x => x.AuthenticationDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.ProfileLoad,
                                                                                        Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Gpo,
                                                                                        Duration = dGroup.Average(x => x.GpoDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.LogonScripts,
                                                                                        Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                                                                    },
                                                                                    new LogOnStepItem
                                                                                    {
                                                                                        LogOnStep = (int)LogOnStep.Interactive,
                                                                                        Duration = dGroup.Average(x => x.InteractiveDuration)
                                                                                    },
                                                                                }
                                                                         });

                // Two left joins against weekdays 0 to 6 pair each day with its detail result dj
                // and its optimized result oj, either of which may be null. Each step merges dj
                // and oj the same way as Value. The null-conditional chain yields null for a
                // missing source, and First finds the step by number in a Breakdown that always
                // has all nine. Every weekday therefore gets nine breakdown entries, even when
                // both sources are empty.
                summariesByDate.AddRange((from d in Enumerable.Range(0, 7)
                                          join dayJoin in basicSummariesByDateFromSessionMetricDetails on d equals dayJoin.GroupByDate into dayJoined
                                          from dj in dayJoined.DefaultIfEmpty()
                                          join optimizeJoin in basicSummariesByDateFromSessionMetricDetailsOptimized on d equals optimizeJoin.GroupByDate into optimizeJoined
                                          from oj in optimizeJoined.DefaultIfEmpty()
                                          select new GroupedLogOnDurationTrendItem
                                          {
                                              // Value is the plain mean of whichever per-source
                                              // averages are present, not weighted by row or logon
                                              // counts. dj 40 with oj 60 gives 50; dj 40 alone
                                              // gives 40; neither gives null. The inner
                                              // single-value calls return their argument
                                              // unchanged.
                                              GroupByDate = d,
                                              Value = StandardDeviationConversion(new List<double?>() { StandardDeviationConversion(dj?.Value), StandardDeviationConversion(oj?.Value) }),
                                              Breakdown = new Collection<LogOnStepItem>()
                                              {
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.BrokerAssignment, Duration = StandardDeviationConversion(new List<double?>() { StandardDeviationConversion(dj?.Value), StandardDeviationConversion(oj?.Value) }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.Brokering, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.Brokering).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.Brokering).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.VmStart, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.VmStart).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.VmStart).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.Hdx, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.Hdx).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.Hdx).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.Authentication, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.Authentication).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.Authentication).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.ProfileLoad, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.ProfileLoad).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.ProfileLoad).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.Gpo, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.Gpo).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.Gpo).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.LogonScripts, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.LogonScripts).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.LogonScripts).Duration }) },
                                                  new LogOnStepItem { LogOnStep = (int)LogOnStep.Interactive, Duration = StandardDeviationConversion(new List<double?>() { dj?.Breakdown.First(d1 => d1.LogOnStep == (int)LogOnStep.Interactive).Duration, oj?.Breakdown.First(o1 => o1.LogOnStep == (int)LogOnStep.Interactive).Duration }) },
                                              }
                                          }).ToList());
            }

            // Both branches yield seven weekday items. Only the positive-granularity branch can
            // return an empty Breakdown.
            return summariesByDate;
        }

        /// <summary>
        /// Returns the mean of the non-null entries, or null when every entry is null or their sum
        /// is not positive. {10, null, 30} gives 20; {null, null} and {0, 0} give null. Null
        /// entries count toward neither the sum nor the divisor.
        /// </summary>
        private double? StandardDeviationConversion(IList<double?> doubleList)
        {
            var numerator= doubleList.Sum(s => (s != null) ? s : 0.0);
            var denominator = doubleList.Sum(s => (s != null) ? 1 : 0);
            
            // Both tests are needed. A zero divisor means no values at all, and a zero or negative
            // sum is treated as no data, so all-zero averages yield null rather than 0.
            if (denominator > 0.0 && numerator > 0.0) 
                return numerator / denominator;

            return null;
        }

        /// <summary>
        /// Returns its argument as it is, null included; no conversion takes place.
        /// </summary>
        private double? StandardDeviationConversion(double? Value)
        {
            if(Value != null)
               return Value;

            return null;
        }
        /// <summary>
        /// Get the min aggregate session count for a date range
        /// </summary>
        /// <param name="resultsFilter">The filter</param>
        /// <param name="granularity">Minimum size of time grouping, in minute intervals.</param>
        /// <param name="desktopGroupFilter">Filter sessions by these desktop groups</param>
        /// <param name="sessionSupportFilter">Filter sessions by these session support values</param>
        /// <param name="includeConcurrent">Whether to include the concurrent count in the aggregate</param>
        /// <param name="includeConnected">Whether to include the connected count in the aggregate</param>
        /// <param name="includeDisconnected">Whether to include the disconnected count in the aggregate</param>
        /// <returns>TimeIntervalAggregateResult</returns>
        public IEnumerable<SessionCountTrendItem> GetSessionCountTrend(IResultsFilter resultsFilter, TimeSpan granularity, Collection<Guid> desktopGroupFilter, Collection<SessionSupportCode> sessionSupportFilter, bool includeConcurrent, bool includeConnected, bool includeDisconnected)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;

            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            var trendData = new List<SessionCountTrendItem>();

            // The session support codes are cast to int so that the Contains test can compare them
            // with the int-cast column inside the translated query.
            var sessionSupportFilterInteger = new Collection<int>(sessionSupportFilter.Select(s => (int)s).ToList());

            // A positive granularity also guards the modulo by granularity.Ticks below. Otherwise
            // the method returns an empty list.
            if (granularity.TotalMinutes > 0)
            {
                // Gives one row per source minute and desktop group name, with the end bound
                // inclusive. Each of the three counts is 0 when its include flag is false. Groups
                // sharing a name are summed together, because the key is the name, not the id.
                var tot = MonitorContext.SessionCount
                    .Where(d => d.CreatedDate >= queryStartDate && d.CreatedDate <= queryEndDate && sessionSupportFilterInteger.Contains((int)d.SessionSupportCode) && desktopGroupFilter.Contains(d.DesktopGroupId))
                    .GroupBy(d => new
                    {
                        d.Minute,
                        d.DesktopGroup.Name
                    })
                    .Select(dgGroup => new
                    {
                        dgGroup.Key.Minute,
                        dgGroup.Key.Name,
                        ConnectedSessionCount = (includeConnected ? dgGroup.Sum(d => d.ConnectedSessionCount) : 0),
                        DisconnectedSessionCount = (includeDisconnected ? dgGroup.Sum(d => d.DisconnectedSessionCount) : 0),
                        ConcurrentSessionCount = (includeConcurrent ? dgGroup.Sum(d => d.ConcurrentSessionCount) : 0)
                    }).ToList();

                var all = Enumerable.Repeat(0, tot.Count);
                // Only the part of the UTC offset that is not a whole multiple of the granularity
                // matters for alignment. +5:30 with a 60-minute granularity leaves 30 minutes;
                // with a 15-minute granularity it leaves 0.
                var intervalOffset = TimeSpan.FromTicks(DateTimeRange.GetUtcOffset(resultsFilter.RoundToTimeZone, resultsFilter.StartDate).Ticks % (granularity.Ticks));

                // Date floors each minute to the start of its bucket, shifted by intervalOffset.
                // With a 60-minute granularity and a 30-minute offset, 10:47 minus 0:30 is 17
                // minutes past the hour, so Date becomes 10:30. Items stay one per minute and
                // group, so several can share one Date.
                trendData.AddRange(tot.Zip(all, (sessionCount, n) => new SessionCountTrendItem
                    {
                        Date = sessionCount.Minute.AddTicks(-((sessionCount.Minute.Subtract(intervalOffset)).Ticks % (granularity.Ticks))),
                        Name = sessionCount.Name,
                        ConnectedCount = sessionCount.ConnectedSessionCount,
                        DisconnectedCount = sessionCount.DisconnectedSessionCount,
                        ConcurrentCount = sessionCount.ConcurrentSessionCount
                    }).ToList());
            }

            // Empty when granularity is not positive or when no rows match the filters.
            return trendData;
        }

        /// <summary>
        /// Get the Application Instance Count for a date range
        /// </summary>
        /// <param name="resultsFilter">The filter</param>
        /// <param name="granularity">Minimum size of time grouping (normally 1 minute). Granularity should be in minute intervals.</param>
        /// <param name="desktopGroupFilter">Applies filter sessions by desktop groups</param>
        /// <returns>TimeIntervalAggregateResult</returns>
        public IEnumerable<ActiveSessionTrendItem> GetAppInstanceTrend(IResultsFilter resultsFilter, TimeSpan granularity, Collection<Guid> desktopGroupFilter)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;

            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            var trendData = new List<ActiveSessionTrendItem>();

            // The positive-granularity check also guards the modulo by granularity.Ticks below.
            if (granularity.TotalMinutes > 0)
            {
                // The first GroupBy sums instance counts per minute and desktop group name; the
                // int? cast makes the Sum nullable. The second GroupBy regroups by minute, so
                // TotalActiveAppInstanceCount adds every group's sum for that minute. The end
                // bound is inclusive.
                var tot = MonitorContext.AppInstanceCount
                    .Where(x => x.CreatedDate >= queryStartDate && x.CreatedDate <= queryEndDate && desktopGroupFilter.Contains(x.DesktopGroupId))
                    .GroupBy(d => new { d.Minute, d.DesktopGroup.Name }, (dgKey, dgGroup) => new
                    {
                        Minute = dgKey.Minute,
                        DesktopGroup = dgKey.Name,
                        ActiveAppInstanceCount = dgGroup.Sum(d => (int?)d.Count)
                    })
                    .OrderBy(d => d.Minute)
                    .GroupBy(d => d.Minute, (t, dgGroup) => new
                    {
                        Minute = t,
                        DesktopGroups = dgGroup.Select(x => string.IsNullOrEmpty(x.DesktopGroup) ? Resources.NoDeliveryGroup : x.DesktopGroup),
                        TotalActiveAppInstanceCount = dgGroup.Sum(d => d.ActiveAppInstanceCount),
                        DesktopGroupCounts = dgGroup.Select(d => d.ActiveAppInstanceCount).ToList()
                    })
                    .ToList();

                var all = Enumerable.Repeat(0, tot.Count());
                var intervalOffset = TimeSpan.FromTicks(DateTimeRange.GetUtcOffset(resultsFilter.RoundToTimeZone, resultsFilter.StartDate).Ticks % (granularity.Ticks));

                // Date floors each minute to its time-zone-aligned bucket, as in
                // GetSessionCountTrend, and a null total becomes 0. Items stay one per minute, so
                // a bucket wider than a minute holds several items with the same Date.
                trendData.AddRange(tot.Zip(all, (appInstanceCount, n) => new ActiveSessionTrendItem
                    {
                        Date = appInstanceCount.Minute.AddTicks(-((appInstanceCount.Minute.Subtract(intervalOffset)).Ticks % (granularity.Ticks))),
                        ActiveAppInstanceCount = appInstanceCount.TotalActiveAppInstanceCount ?? 0
                    })
                    .ToList());

            }

            return trendData;
        }

        /// <summary>
        /// Get the Application Instance Peaks for a date range
        /// </summary>
        /// <param name="resultsFilter">The filter</param>
        /// <param name="granularity">Minimum size of time grouping (normally 1 minute). Granularity should be in minute intervals.</param>
        /// <param name="applicationFilter">Filter applications by these instances</param>
        /// <param name="desktopGroupFilter">Applies filter sessions by desktop groups</param>
        /// <returns>TimeIntervalAggregateResult</returns>
        public IEnumerable<ActiveSessionTrendItem> GetAppInstancePeaks(IResultsFilter resultsFilter, TimeSpan granularity, Collection<Guid> applicationFilter, Collection<Guid> desktopGroupFilter)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;

            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            var trendData = new List<ActiveSessionTrendItem>();

            if (granularity.TotalMinutes > 0)
            {
                // Besides the range and desktop group filters, only rows whose ApplicationId is in
                // applicationFilter count, so an empty application filter yields no rows. A null
                // group name becomes Resources.All in the first grouping, so the second grouping's
                // empty-name check maps only empty strings to Resources.NoDeliveryGroup.
                var tot = MonitorContext.AppInstancePeaks
                    .Where(x => applicationFilter.Contains(x.ApplicationId) && x.CreatedDate >= queryStartDate && x.CreatedDate <= queryEndDate && desktopGroupFilter.Contains(x.DesktopGroupId))
                    .GroupBy(d => new { d.Minute, d.DesktopGroup.Name }, (t, dgGroup) => new
                    {
                        Minute = t.Minute,
                        DesktopGroup = t.Name ?? Resources.All,
                        ActiveAppInstanceCount = dgGroup.Sum(d => (int?)d.Count)
                    })
                    .OrderBy(d => d.Minute)
                    .GroupBy(d => d.Minute, (t, dgGroup) => new
                    {
                        Minute = t,
                        DesktopGroups = dgGroup.Select(x => string.IsNullOrEmpty(x.DesktopGroup) ? Resources.NoDeliveryGroup : x.DesktopGroup),
                        TotalActiveAppInstanceCount = dgGroup.Sum(d => d.ActiveAppInstanceCount),
                        DesktopGroupCounts = dgGroup.Select(d => d.ActiveAppInstanceCount).ToList()
                    })
                    .ToList();

                var all = Enumerable.Repeat(0, tot.Count());
                var intervalOffset = TimeSpan.FromTicks(DateTimeRange.GetUtcOffset(resultsFilter.RoundToTimeZone, resultsFilter.StartDate).Ticks % (granularity.Ticks));

                // Uses the same bucket flooring and null-to-0 rule as GetAppInstanceTrend, one
                // item per minute.
                trendData.AddRange(tot.Zip(all, (appInstancePeaks, n) => new ActiveSessionTrendItem
                    {
                        Date = appInstancePeaks.Minute.AddTicks(-((appInstancePeaks.Minute.Subtract(intervalOffset)).Ticks % (granularity.Ticks))),
                        ActiveAppInstanceCount = appInstancePeaks.TotalActiveAppInstanceCount ?? 0
                    })
                    .ToList());
            }

            return trendData;
        }

        /// <summary>
        /// Calculate the peak session count metrics for the specified time interval
        /// </summary>
        /// <param name="resultsFilter">The filter</param>
        /// <param name="granularity">Minimum size of time grouping</param>
        /// <param name="desktopGroupsFilter">Filter machines by these desktop groups</param>
        /// <param name="machineFilter">Filter machines by these ids</param>
        /// <returns>TimeIntervalAggregateResult</returns>
        public IEnumerable<PeakSessionCountTrendItem> GetPeakSessionCountTrend(IResultsFilter resultsFilter, TimeSpan granularity, Collection<Guid> desktopGroupsFilter, Collection<Guid> machineFilter)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;

            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            var summariesByDate = new List<PeakSessionCountTrendItem>();
            // Rows are read only for a positive granularity, which also guards the modulo by
            // granularity.Ticks further down.
            if (granularity.TotalMinutes > 0)
            {
                // Builds per-date maxima of the concurrent count as a query that has not run yet.
                // It serves below as the inner side of a join on Date.
                var basicSummariesByDate = (from s in MonitorContext.SessionCount
                                            where s.CreatedDate >= queryStartDate && s.CreatedDate <= queryEndDate
                                            && desktopGroupsFilter.Contains(s.DesktopGroupId)
                                            group new { s.ConcurrentSessionCount, s.Date }
                                                by s.Date
                                            into dGroup
                                            orderby dGroup.Key
                                            select new PeakSessionCountTrendItem
                                            {
                                                Date = dGroup.Key,
                                                Value = dGroup.Max(x => (int)x.ConcurrentSessionCount)
                                            });

                // Takes every SessionCount row in range and in the chosen desktop groups, paired
                // with its date summary. Both queries share the same filter, so each row finds its
                // date. The join is sent as one SQL query and loaded by ToList.
                var sessionCounts = (from s in MonitorContext.SessionCount
                                     where s.CreatedDate >= queryStartDate && s.CreatedDate <= queryEndDate
                                     && desktopGroupsFilter.Contains(s.DesktopGroupId)
                                     join r in basicSummariesByDate on s.Date equals r.Date
                                     select new { s.Minute, r.Date, ConcurrentSessions = s.ConcurrentSessionCount }
                                    ).ToList();

                // Buckets here align to the UTC time of day of the filter's start, not to the
                // remainder of a time zone offset as in the other trend methods. With no time zone
                // the offset is zero, and buckets align to whole tick multiples of the
                // granularity.
                var intervalOffset = new TimeSpan(0, 0, 0);
                if (resultsFilter.RoundToTimeZone != null)
                {
                    // A start of 22:00 in UTC gives an offset of 22 hours. With a daily
                    // granularity, a row at 23:15 lies 1:15 past 22:00 and so falls into that
                    // day's 22:00 bucket.
                    intervalOffset = resultsFilter.StartDate.ToUniversalTime().TimeOfDay;
                }

                // Value sums the concurrent counts of every row in a bucket, across minutes and
                // desktop groups. Two groups each reporting 5 in three minutes of one 60-minute
                // bucket give 30. Buckets outside the UTC query range are dropped, and the rest
                // are sorted by Date.
                summariesByDate.AddRange(from sessionCount in sessionCounts
                                         group sessionCount by (sessionCount.Minute.AddTicks(-((sessionCount.Minute.Subtract(intervalOffset)).Ticks % (granularity.Ticks))))
                                             into dateGroup
                                             select new PeakSessionCountTrendItem
                                             {
                                                 Date = dateGroup.Key,
                                                 Value = dateGroup.Sum(g => g.ConcurrentSessions)
                                             }
                                             into selectedDate
                                             where (queryStartDate.ToUniversalTime() <= selectedDate.Date && selectedDate.Date <= queryEndDate.ToUniversalTime())
                                             orderby selectedDate.Date
                                             select selectedDate);
            }

            //can not return empty list otherwise switch time frame don't work
            if (summariesByDate.Count == 0)
            {
                // Adds three zero points in this order: the midpoint, the start and the end. A
                // range from 00:00 to 12:00 gives 06:00, 00:00 and 12:00.
                summariesByDate.Add(new PeakSessionCountTrendItem
                {
                    Date = queryStartDate.AddMinutes((queryEndDate - queryStartDate).TotalMinutes / 2),
                    Value = 0
                });
                summariesByDate.Add(new PeakSessionCountTrendItem
                {
                    Date = queryStartDate,
                    Value = 0
                });
                summariesByDate.Add(new PeakSessionCountTrendItem
                {
                    Date = queryEndDate,
                    Value = 0
                });
            }

            return summariesByDate;
        }

        /// <summary>
        /// Works out the average concurrent session count for each granularity slot counted from
        /// queryStartDate, skipping slots with no rows. Rows are filtered by desktop group and by
        /// the int session support codes the caller passes.
        /// </summary>
        public IEnumerable<UsageSummaryTrendItem> GetUsageSummary(IResultsFilter resultsFilter, TimeSpan granularity, Collection<Guid> desktopGroupsFilter, Collection<string> machineSids, List<int> sessionSupportFilterInteger)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;

            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            var summariesByDate = new List<UsageSummaryTrendItem>();
            if (granularity.TotalMinutes > 0)
            {
                // AsNoTracking skips change tracking for these read-only rows, and the end bound
                // is exclusive. The query runs once, at the ToList in the loop below.
                var sessionCountTemp = (from s in MonitorContext.SessionCount.AsNoTracking()
                                        where s.CreatedDate >= queryStartDate && s.CreatedDate < queryEndDate &&
                    desktopGroupsFilter.Contains(s.DesktopGroupId) && sessionSupportFilterInteger.Contains((int)s.SessionSupportCode)
                                        let minute = s.CreatedDate
                                        select new { minute, s.Minute, s.ConcurrentSessionCount, s.Date });

                // Now pull out trend data
                var trendData = new List<int>[(int)((queryEndDate - queryStartDate).TotalMinutes / granularity.TotalMinutes)];

                // The array above has one slot per whole granularity step in the range, truncated,
                // so 24 hours at 60 minutes gives 24 slots. Rows are aligned with the same time
                // zone remainder as in GetSessionCountTrend.
                var intervalOffset = TimeSpan.FromTicks(DateTimeRange.GetUtcOffset(resultsFilter.RoundToTimeZone, resultsFilter.StartDate).Ticks % (granularity.Ticks));
                foreach (var sessionCount in sessionCountTemp.ToList())
                {
                    // The row's minute is floored to its aligned bucket and turned into a slot
                    // number counted from queryStartDate. With a 00:00 start, 60-minute steps and
                    // no offset, 05:42 floors to 05:00 and lands in slot 5.
                    var index = (int)(((sessionCount.Minute.AddTicks(-((sessionCount.Minute.Subtract(intervalOffset)).Ticks % (granularity.Ticks)))) - queryStartDate).TotalMinutes / granularity.TotalMinutes);
                    // Slots are created only when a row arrives, so a slot without rows stays null
                    // and is skipped when the points are built.
                    if (trendData[index] == null)
                    {
                        trendData[index] = new List<int>();
                    }

                    trendData[index].Add(sessionCount.ConcurrentSessionCount);
                }

                var intervalLength = (int)granularity.TotalMinutes;
                var trendItems = new List<TrendItem>();

                // hide last (incomplete) data point
                for (var i = 0; i < trendData.Length - 1; i++)
                {
                    if (trendData[i] == null)
                    {
                        continue;
                    }

                    // The point's Date comes from the slot number, the start plus i steps, not
                    // from the aligned bucket. Value is the mean concurrent count of every row in
                    // the slot, across minutes and desktop groups.
                    trendItems.Add(new TrendItem
                    {
                        Date = queryStartDate.AddMinutes(i * intervalLength),
                        Value = trendData[i].Average(f => f),
                    });
                }

                foreach (var trendItem in trendItems.OrderBy(d => d.Date))
                {
                    // Items are emitted in Date order. The mean is truncated to an int, so 12.6
                    // becomes 12, and a missing value becomes 0.
                    summariesByDate.Add(new UsageSummaryTrendItem
                    {
                        Date = trendItem.Date,
                        Value = trendItem.Value.HasValue ? (int)trendItem.Value : 0
                    });
                }
            }

            return summariesByDate;
        }

        /// <summary>
        /// Get a list of recently disconnected sessions
        /// </summary>
        /// <param name="startDate">The start date</param>
        /// <param name="endDate">The end date</param>
        /// <param name="offset">The offset</param>
        /// <param name="count">The count</param>
        /// <param name="totalCount">Includes the total number of values that match the specified search condition, regardless of whether searches are subdivided by paging</param>
        /// <returns>List of Session Info</returns>
        public IList<SessionInformation> GetRecentlyDisconnectedSessionInfo(DateTime startDate, DateTime? endDate, int offset, int count, out int totalCount)
        {
            const int CompleteSessionState = 5;
            const int DisconnectedState = 2;

            // Keeps sessions started within the range that meet all of these: establishment and
            // logoff durations, a current state duration, at least one SessionMetric row, a
            // current state of disconnected, and a transition into the complete state at some
            // point. Newest starts come first.
            var records = from s in MonitorContext.Session
                          where s.StartDate >= startDate &&
                          s.StartDate <= endDate &&
                          s.EstablishmentDuration != null &&
                          s.LogOffDuration != null &&
                          s.CurrentStateDuration.HasValue &&
                          (from sm in MonitorContext.SessionMetric where sm.SessionId == s.Id select sm.Id).Any()
                          orderby s.StartDate descending
                          where s.CurrentState == DisconnectedState && s.SessionStateTransition.Select(t => t.ToSessionState).Contains(CompleteSessionState)
                          select s;

            // The total is counted by its own query before paging, so it covers every match, not
            // just the page. The page itself is fetched by a second query.
            totalCount = records.Count();

            var results = new List<SessionInformation>();

            // Skip and Take run in SQL on the ordered query, so an offset beyond the total yields
            // an empty page. Each loaded entity is mapped by Domain.ToSessionInfo.
            results.AddRange(records.Skip(offset).Take(count).ToList().ConvertAll(Domain.ToSessionInfo));

            return results;
        }

        /// <summary>
        /// Get a list of sessions that match the filter - match by session id filter if specified
        /// </summary>
        /// <param name="startDate">The start date</param>
        /// <param name="endDate">The end date</param>
        /// <param name="sessionIdFilter">The session id</param>
        /// <param name="sessionAutoReconnectType">The session auto reconnect type filter</param>
        /// <param name="offset">The offset</param>
        /// <param name="count">The count</param>
        /// <returns>List of Session Info</returns>
        public IList<SessionInformation> GetSessionInfoByFilter(DateTime startDate, DateTime? endDate, Guid? sessionIdFilter, SessionAutoReconnectType? sessionAutoReconnectType, int offset, int count)
        {
            // Passing null disables either optional filter: the OR with !HasValue makes that test
            // true for every row. A null session id with a null reconnect type returns all
            // sessions in the date range, oldest first.
            var records = from s in MonitorContext.Session
                          where s.StartDate >= startDate &&
                          s.StartDate <= endDate &&
                          (s.Id == sessionIdFilter || !sessionIdFilter.HasValue) &&
                          (s.SessionAutoReconnect == (int)sessionAutoReconnectType || !sessionAutoReconnectType.HasValue)
                          orderby s.StartDate ascending
                          select s;
            var results = new List<SessionInformation>();

            // Paging is done in SQL with offset and count, and no total is reported for this
            // query.
            results.AddRange(records.Skip(offset).Take(count).ToList().ConvertAll(Domain.ToSessionInfo));
            return results;
        }

        /// <summary>
        /// Get the Session specific logon duration breakdown for the latest session logon
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <returns> List of LogOnDurationDetailsBreakdown</returns>
        public IList<LogOnDurationDetailsBreakdown> GetSessionLogOnDurationBreakdown(string sessionId)
        {
            // The session id goes to the database as an NVarChar parameter, not as part of the
            // command text. LatestOnly is fixed to true.
            var sid = new SqlParameter("SessionId", SqlDbType.NVarChar) { Value = sessionId };
            var latestOnly = new SqlParameter("LatestOnly", SqlDbType.Bit) { Value = true };

            // The stored procedure's result columns are mapped by name onto
            // SpGetSessionsBreakdown. The query is deferred and runs at the ToList on return.
            var ds = MonitorContext.Database.SqlQuery<SpGetSessionsBreakdown>("EXEC [MonitorData].[GetSessionsBreakdown] @SessionId, @LatestOnly",
                sid, latestOnly);

            return ds.Select(Domain.ToLogOnDurationDetailsBreakdown).ToList();
        }


        /// <summary>
        /// Get the number of session logons with one ore more errors for a given time period
        /// </summary>
        /// <param name="resultsFilter">Results filter</param>
        /// <param name="granularity">Interval to use for data segmentation</param>
        /// <param name="machineGroupsFilter">filter by machine string</param>
        /// <returns>Collection of TimeIntervalResults</returns>
        public IEnumerable<LogOnTrendItem> GetLogOnTrend(IResultsFilter resultsFilter, TimeSpan granularity, Collection<string> machineGroupsFilter)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;
            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            // Each filter string must parse as a Guid. Guid.Parse throws on any that does not,
            // before any query runs.
            var desktopGroupIds = machineGroupsFilter.Select(Guid.Parse).ToList();

            var summariesByDate = new List<LogOnTrendItem>();
            if (granularity.TotalMinutes > 0)
            {
                // Rows in range for the given desktop groups are grouped by the calendar date of
                // CreatedDate, with no time zone shift. Value counts rows whose session has a
                // non-null ErrorId, so a day with rows but no errors gets 0.
                var basicSummariesByDate = (from s in MonitorContext.SessionMetricDetail
                    where s.CreatedDate >= queryStartDate && s.CreatedDate < queryEndDate &&
                          desktopGroupIds.Contains(s.Session.MachineSnapshot.DesktopGroupId)
                    let minute = s.CreatedDate
                    group s
                        by new DateTime(minute.Year, minute.Month, minute.Day)
                    into dGroup
                    select new LogOnTrendItem
                    {
                        Date = dGroup.Key,
                        Value = dGroup.Count(x => x.Session.ErrorId != null)
                    });

                // The left join against the days from GetEachDay runs the grouped query and yields
                // one item per listed day. A day missing from the query gets a null Value, which
                // is distinct from a count of 0.
                summariesByDate.AddRange((from d1 in GetEachDay(queryStartDate, queryEndDate)
                    join dayJoin in basicSummariesByDate on d1 equals dayJoin.Date into dayJoined
                    from dj in dayJoined.DefaultIfEmpty()
                    select new LogOnTrendItem
                    {
                        Date = d1,
                        Value = dj == null ? null : dj.Value
                    }).ToList());
            }

            return summariesByDate;
        }

        /// <summary>
        /// Gets the number of session logons with one ore more errors grouped by the errors
        /// </summary>
        /// <param name="resultsFilter">Results filter</param>
        /// <param name="machineGroupsFilter">filter by machine string</param>
        /// <returns>List of ErrorsToCount</returns>
        public IList<ErrorsToCount> GetLogonErrorToCount(IResultsFilter resultsFilter, Collection<string> machineGroupsFilter)
        {
            // Same Guid parsing rule as in GetLogOnTrend; one invalid string throws before the
            // query runs.
            var desktopGroupIds = machineGroupsFilter.Select(Guid.Parse).ToList();

            // Uses the filter's raw dates, without the clamping, access limits or UTC conversion
            // that GenerateDateRange applies. Every matching row is loaded into memory, latest
            // session end first.
            var results = (from s in MonitorContext.SessionMetricDetail
                where s.CreatedDate >= resultsFilter.StartDate && s.CreatedDate < resultsFilter.EndDate &&
                      desktopGroupIds.Contains(s.Session.MachineSnapshot.DesktopGroupId)
                orderby s.Session.EndDate descending
                select s).ToList();

            var errorMsgs = new Collection<ErrorsToCount>();

            results.ForEach(eCount =>
            {
                // Rows whose session has no ErrorId yield null here and are skipped.
                int? errorCode = eCount.Session.ErrorId == null ? null : Convert.ToInt32(eCount.Session.ErrorId);

                if (errorCode != null)
                {
                    string errorMessage;

                    // The code is checked against the Codes enum. A defined code takes the
                    // resource named after its enum member; any other code takes the resource of
                    // ELogonUnknownNeedCheck.
                    if (Enum.IsDefined(typeof(Codes), errorCode))
                    {
                        errorMessage = Resources.ResourceManager.GetString(((Codes)errorCode).ToString());
                    }
                    else
                    {
                        errorMessage = Resources.ResourceManager.GetString(Codes.ELogonUnknownNeedCheck.ToString());
                    }

                    // Entries are keyed by message text, so different codes sharing a message
                    // merge into one. If codes 10 and 99 are both undefined, they form one entry
                    // with Count 2 and DisplayErrorCode 10, when 10 is seen first in end-date
                    // order.
                    if (errorMsgs.All(f => f.ErrorMessage != errorMessage))
                    {
                        errorMsgs.Add(new ErrorsToCount { Count = 1, ErrorMessage = errorMessage, DisplayErrorCode = errorCode });
                    }
                    else
                    {
                        var temp = errorMsgs.First(f => f.ErrorMessage == errorMessage);
                        temp.Count += 1;
                    }
                }
            });

            return errorMsgs;
        }

        /// <summary>
        /// Returns connection failure counts for a specific time interval
        /// </summary>
        /// <param name="connectionFailureType"> transport type specified in filter</param>
        /// <param name="resultsFilter">The filter</param>
        /// <param name="granularity">Minimum size of time grouping</param>
        /// <param name="hasError">Has Error Type Holder (Connection/Logon)</param>
        /// <returns> List of TimeIntervalAggregateResult </returns>
        public IList<ConnectionFailureTrendItem> GetConnectionFailureCount(ConnectionFailureType connectionFailureType, IResultsFilter resultsFilter, TimeSpan granularity, Holder hasError)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;

            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);

            // Data is returned only for a positive granularity; otherwise the method returns an
            // empty list.
            if (granularity.TotalMinutes > 0)
            {
                // Collects the failure codes found in connection-error rows within the range,
                // ordered by their summed per-session-support values. This list is always built
                // from Holder.ConnectionError rows, whatever hasError is passed, and is used below
                // only to test membership.
                var presentationCodes = (from cfc in MonitorContext.ConnectionFailureCount
                    where (cfc.HasError == Holder.ConnectionError)
                          && cfc.SummaryDate >= queryStartDate && cfc.SummaryDate < queryEndDate
                    select cfc
                    into failureCounts
                    group failureCounts by failureCounts.FailureCodeId
                    into grouping
                    orderby grouping.Sum(x => x.ConnectionFailureCountBySessionSupport.Sum(s => s.Value)) descending 
                    select grouping.Key).ToList();

                // Rows of the requested error kind are grouped per minute, with seconds and
                // smaller parts dropped, and per failure code. A code not in the list above is
                // reported as Codes.UnknownError, so several such codes merge into one group.
                // Count sums each row's per-session-support values.
                var baseSummariesByDate = (from cfc in MonitorContext.ConnectionFailureCount
                    where (cfc.HasError == hasError)
                          && cfc.SummaryDate >= queryStartDate && cfc.SummaryDate < queryEndDate
                    let minute = cfc.SummaryDate
                    group cfc
                        by new
                        {
                            MinuteDateTime = new DateTime(minute.Year, minute.Month, minute.Day, minute.Hour, minute.Minute, 0, 0),
                            FailureCode = presentationCodes.Contains(cfc.FailureCodeId) ? (Codes)cfc.FailureCodeId : Codes.UnknownError
                        }
                    into dGroup
                    select new
                    {
                        FailureDate = dGroup.Key.MinuteDateTime,
                        FailureCode = dGroup.Key.FailureCode,
                        Count = dGroup.SelectMany(x => x.ConnectionFailureCountBySessionSupport).Sum(x => x.Value)
                    });

                // Regroups the per-minute results on the same date and code key and sums them
                // again. Nothing runs until the Count below.
                var basicSummariesByDate = from s in baseSummariesByDate
                    group s
                        by new
                        {
                            s.FailureDate,
                            s.FailureCode
                        }
                    into dGroup
                    select new { FailureCode = dGroup.Key.FailureCode, Date = dGroup.Key.FailureDate, Count = dGroup.Sum(x => x.Count) };

                // Count runs the grouped query once. When there are more than 1440 minute-and-code
                // groups, the method returns an empty list instead of any data. Otherwise ToList
                // runs the query a second time.
                if (basicSummariesByDate.Count() > 1440)
                {
                    return new List<ConnectionFailureTrendItem>();
                }

                // In memory, minute groups roll up into hours per code, whatever the granularity.
                // Code A with 2 failures at 10:05 and 3 at 10:40 gives one item for 10:00 with
                // TotalFailureCount 5. ConnectionFailureCode and PresentationCodes both hold the
                // code number.
                var trendData = (from bv in basicSummariesByDate.ToList()
                    let time = bv.Date
                    group bv by new { Hour = new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0, 0), bv.FailureCode }
                    into fGroup
                    select new ConnectionFailureTrendItem
                    {
                        TotalFailureCount = fGroup.Sum(x => x.Count),
                        ConnectionFailureCode = (int)fGroup.Key.FailureCode,
                        TotalFailureDate = fGroup.Key.Hour,
                        PresentationCodes = (int)fGroup.Key.FailureCode,
                    });

                return trendData.ToList();
            }

            return new List<ConnectionFailureTrendItem>();
        }

        /// <summary>
        /// Returns the connection failure counts per desktop group for a given time period
        /// </summary>
        /// <param name="resultsFilter">The filter</param>
        /// <param name="granularity">Minimum size of time grouping</param>
        /// <param name="hasError">Error Holder Type (Connection/Logon)</param>
        /// <param name="sessionSupport">Session Support Filter</param>
        /// <param name="desktopGroups">Any desktop groups to be filtered by</param>
        /// <returns>List of TimeIntervalResults</returns>
        public IList<ConnectionFailureCountItemByDesktopGroup> GetFailureCountsByDesktopGroup(IResultsFilter resultsFilter, TimeSpan granularity, Holder hasError, List<SessionSupportCode> sessionSupport, List<Guid> desktopGroups)
        {
            int hour;
            DateTime queryStartDate;
            DateTime queryEndDate;
            GenerateDateRange(resultsFilter, granularity, out hour, out queryStartDate, out queryEndDate);
            // Holds the result from whichever source table the granularity selects.
            IList<ConnectionFailureCountItemByDesktopGroup> threeHourConnectionFailCount;

            // A positive granularity reads ConnectionFailureCount rows filtered on SummaryDate.
            // Otherwise the method reads the hourly ConnectionFailureCountHour rows filtered on
            // Hour. Both paths end in the same per-group shape.
            if (granularity.TotalMinutes > 0)
            {
                // Rows are flattened to their per-session-support values and kept only for the
                // requested session support codes. They are then grouped by the desktop group's
                // properties and its id, so each group appears once with the sum of its values.
                // Groups with no matching values are left out rather than listed with 0.
                threeHourConnectionFailCount = MonitorContext.ConnectionFailureCount
                    .Where(fc => desktopGroups.Contains(fc.DesktopGroupId)
                                && fc.SummaryDate >= queryStartDate && fc.SummaryDate < queryEndDate
                                && fc.HasError == hasError).SelectMany(tcf => tcf.ConnectionFailureCountBySessionSupport).Where(fc => sessionSupport.Contains((SessionSupportCode)fc.SessionSupportCodeId))
                        .GroupBy(fc => new { fc.ConnectionFailureCount1.DesktopGroup.Name, fc.ConnectionFailureCount1.DesktopGroup.DeliveryType, fc.ConnectionFailureCount1.DesktopGroup.IsRemotePcGroup, fc.ConnectionFailureCount1.DesktopGroup.IsEnrollmentRequired, fc.ConnectionFailureCount1.DesktopGroupId, fc.ConnectionFailureCount1.DesktopGroup.UserFilterEnabled })
                        .Select(grp => new ConnectionFailureCountItemByDesktopGroup
                        {
                            DesktopGroup = (new DesktopGroupDataTransfer
                            {
                                IsRemotePC = grp.Key.IsRemotePcGroup,
                                Name = grp.Key.Name,
                                Id = grp.Key.DesktopGroupId,
                                DeliveryType = (int)grp.Key.DeliveryType,
                                IsEnrollmentRequired = grp.Key.IsEnrollmentRequired,
                                UserFilterEnabled = grp.Key.UserFilterEnabled
                            } as DesktopGroupDataTransfer),
                            ConnectionFailureCount = grp.Sum(f => f.Value)
                        }).ToList();
                    
            }
            else
            {
                // Same flatten, filter, group and sum as the branch above, reached through the
                // hourly entity's navigation property.
                threeHourConnectionFailCount = MonitorContext.ConnectionFailureCountHour
                    .Where(fc => desktopGroups.Contains(fc.DesktopGroupId)
                                && fc.Hour >= queryStartDate && fc.Hour < queryEndDate
                                && fc.HasError == hasError).SelectMany(tcf => tcf.ConnectionFailureCountBySessionSupport).Where(fc => sessionSupport.Contains((SessionSupportCode)fc.SessionSupportCodeId))
                        .GroupBy(fc => new { fc.ConnectionFailureCountHour.DesktopGroup.Name, fc.ConnectionFailureCountHour.DesktopGroup.DeliveryType, fc.ConnectionFailureCountHour.DesktopGroup.IsRemotePcGroup, fc.ConnectionFailureCountHour.DesktopGroup.IsEnrollmentRequired, fc.ConnectionFailureCountHour.DesktopGroupId, fc.ConnectionFailureCountHour.DesktopGroup.UserFilterEnabled })
                        .Select(grp => new ConnectionFailureCountItemByDesktopGroup
                        {
                            DesktopGroup = new DesktopGroupDataTransfer
                            {
                                IsRemotePC = grp.Key.IsRemotePcGroup,
                                Name = grp.Key.Name,
                                Id = grp.Key.DesktopGroupId,
                                DeliveryType = (int)grp.Key.DeliveryType,
                                IsEnrollmentRequired = grp.Key.IsEnrollmentRequired,
                                UserFilterEnabled = grp.Key.UserFilterEnabled
                            },
                            ConnectionFailureCount = grp.Sum(f => f.Value)
                        }).ToList();
            }

            return threeHourConnectionFailCount;
        }

        /// <summary>
        /// Get Session to OS Job Name Map
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <returns>Cloud To OS Jobs</returns>
        public IList<CloudToOsJob> GetCloudToOsJobBySessionKey(Guid sessionKey)
        {
            // Selects OS jobs whose Id is among the JobIds mapped to this session key in
            // SessionJobMapView. The nested query becomes a subquery of one SQL statement. No
            // order is applied, and an unknown key gives an empty list.
            var osJobs = (from j in MonitorContext.OsJob
                          where (from v in this.MonitorContext.SessionJobMapView where v.SessionKey == sessionKey select v.JobId).Contains(j.Id)
                          select new CloudToOsJob
                          {
                              Priority = j.Priority,
                              JobId = j.Id,
                              Name = j.Name,
                              Status = j.Status,
                              JobStartDate = j.StartDate,
                              JobEndDate = j.EndDate
                          }).ToList();

            return osJobs;
        }

        /// <summary>
        /// Get Session to Cloud Job Name Map
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <returns>Other Cloud Jobs</returns>
        public IList<OtherCloudJob> GetOtherCloudJobBySessionKey(Guid sessionKey)
        {
            // Same SessionJobMapView lookup, against OtherCloudJob. Name comes from DisplayName,
            // and ActivityKind is carried over.
            var osJobs = (from j in MonitorContext.OtherCloudJob
                          where (from v in this.MonitorContext.SessionJobMapView where v.SessionKey == sessionKey select v.JobId).Contains(j.Id)
                          select new OtherCloudJob
                          {
                              Priority = j.Priority,
                              JobId = j.Id,
                              Name = j.DisplayName,
                              Status = j.Status,
                              JobStartDate = j.StartDate,
                              JobEndDate = j.EndDate,
                              ActivityKind = j.ActivityKind
                          }).ToList();

            return osJobs;
        }

        /// <summary>
        /// Get Session to Power Management Job Map
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <returns>Virtual Machine Power Management Jobs</returns>
        public IList<VirtualMachinePowerManagementJob> GetVirtualMachinePowerManagementJobBySessionKey(Guid sessionKey)
        {
            // Same SessionJobMapView lookup, against VirtualMachinePowerManagementJob, with Name
            // taken from DisplayName.
            var osJobs = (from j in MonitorContext.VirtualMachinePowerManagementJob
                          where (from v in this.MonitorContext.SessionJobMapView where v.SessionKey == sessionKey select v.JobId).Contains(j.Id)
                          select new VirtualMachinePowerManagementJob
                          {
                              Priority = j.Priority,
                              JobId = j.Id,
                              Name = (j.DisplayName),
                              Status = j.Status,
                              JobStartDate = j.StartDate,
                              JobEndDate = j.EndDate
                          }).ToList();

            return osJobs;
        }

        /// <summary>
        /// Get Session Job Details
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <returns>Session Job Details</returns>
        public SessionJobDetailInfo GetSessionJobDetails(Guid sessionKey)
        {
            // Looks the session up by SessionKey. With no ordering, Take(1) returns an arbitrary
            // row if several share the key. EndDate is the start plus EstablishmentDuration and
            // stays null when the duration is null.
            var jobDetails = (from a in MonitorContext.Session
                              where a.SessionKey == sessionKey
                              select new SessionJobDetailInfo
                              {
                                  SessionKey = a.SessionKey,
                                  StartDate = a.Session.StartDate,
                                  EndDate = (DateTime?)a.Session.StartDate + a.EstablishmentDuration,
                                  UserName = a.Session.User.UserName,
                                  UserDomain = a.Session.User.UserDomain,
                                  UserSid = a.Session.User.UserSid,
                                  DesktopFullName = a.Desktop.FullName,
                                  DeliveryGroup = a.DesktopGroup.Name,
                                  ClientIPAddress = a.ClientIpAddress,
                                  ConnectionType = a.ConnectionType,
                                  ControllerName = a.Session.Controller.CatalogName,
                                  EstablishmentDuration = (TimeSpan?)a.EstablishmentDuration,
                              }).Take(1).ToList();

            // An unknown session key raises a MonitorException with the resource message instead
            // of returning null.
            if (jobDetails.Count == 0)
            {
                throw (new MonitorException(Resources.InternalSearchErrorMessage));
            }

            return jobDetails[0];
        }

        /// <summary>
        /// Get the date range to query
        /// </summary>
        /// <param name="resultsFilter">Results filter</param>
        /// <param name="granularity">Interval to use for data segmentation</param>
        /// <param name="hour">hour to query</param>
        /// <param name="queryStartDate">Start date of the data range to query</param>
        /// <param name="queryEndDate">End date of the data range to query</param>
        private static void GenerateDateRange(IResultsFilter resultsFilter, TimeSpan granularity, out int hour, out DateTime queryStartDate, out DateTime queryEndDate)
        {
            // Both ends first pass through PaginationClamper with the granularity, and every later
            // step works on these clamped values.
            queryStartDate = PaginationClamper.ClampFilterLimit(resultsFilter.StartDate, granularity);
            queryEndDate = PaginationClamper.ClampFilterLimit(resultsFilter.EndDate, granularity);

            // Check for revoked and unprivileged access to data
            (var accessType, var accessRange) = SecurityFilter.GetDataAccessLevel((int)Interfaces.Enums.SecurityGroup.Observer);
            // Access limited to recent data moves the start forward. With the last-31-days range,
            // the start is no earlier than UTC midnight 31 days before today. Access ranges other
            // than the two handled here leave the start unchanged.
            if (accessRange == AccessRange.Last31Days) 
            {
                var minDate = DateTime.UtcNow.Date.AddDays(-31);
                if (queryStartDate < minDate) 
                {
                    queryStartDate = minDate;
                }
            } 
            else if (accessRange == AccessRange.LastMonth) 
            {
                // The last-month range moves the start to the first day of the previous calendar
                // month by UTC. In January, month 0 wraps to December of the previous year.
                var now = DateTime.UtcNow;
                var month = now.Month - 1;
                var year = now.Year;
                if (month < 1) 
                {
                    month = 12;
                    year -= 1;
                }
                var minDate = new DateTime(year, month, 1);
                if (queryStartDate < minDate) 
                {
                    queryStartDate = minDate;
                }
            }

            // Only with zero or negative granularity and a time zone set is the end pushed out by
            // the UTC offset at the start. An offset of +2 hours turns an end of 00:00 into 02:00.
            if (resultsFilter.RoundToTimeZone != null && granularity.TotalMinutes <= 0 && granularity.TotalHours <= 0)
            {
                queryEndDate = queryEndDate.Add(DateTimeRange.GetUtcOffset(resultsFilter.RoundToTimeZone, queryStartDate));
            }

            // ToUniversalTime converts Local and Unspecified values as local time and returns Utc
            // values unchanged.
            queryStartDate = queryStartDate.ToUniversalTime();
            queryEndDate = queryEndDate.ToUniversalTime();

            // An end already at DateTime.MaxValue is rounded with ever larger hour sizes, 1, 2, 3
            // and so on, until DateTimeRounding.RoundUp returns something other than MaxValue.
            // hour ends one above the last size tried.
            if (queryEndDate == DateTime.MaxValue)
            {
                hour = 1;
                do
                {
                    queryEndDate = DateTimeRounding.RoundUp(queryEndDate, TimeSpan.FromHours(hour));
                    hour++;
                } while (queryEndDate == DateTime.MaxValue);
            }
            else
            {
                try
                {
                    // The normal path rounds the end with a one-hour size and reports hour 1.
                    queryEndDate = DateTimeRounding.RoundUp(queryEndDate, TimeSpan.FromHours(1));
                    hour = 1;
                }
                catch (Exception)
                {
                    // If that rounding throws, the end is rebuilt from the raw filter end and
                    // clamped again. The time zone extension and UTC conversion above are then not
                    // applied to it, and it is rounded with the same growing-size loop used for
                    // MaxValue.
                    queryEndDate = resultsFilter.EndDate;
                    queryEndDate = PaginationClamper.ClampFilterLimit(queryEndDate, granularity);
                    hour = 1;
                    do
                    {
                        queryEndDate = DateTimeRounding.RoundUp(queryEndDate, TimeSpan.FromHours(hour));
                        hour++;
                    } while (queryEndDate == DateTime.MaxValue);
                }
            }
        }
    }
}
