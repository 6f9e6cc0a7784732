using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Repository.Exceptions;
using Obrotro.Monitor.Repository.Extensions;
using ConnectionStatus = Obrotro.Monitor.Model.Enums.ConnectionState;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        #region Connection Trends

        ///////////////////////////////////////////////////////////////
        // 1. Connection Trends are a list of user sessions
        //
        // 2. Connection Trends are calculated per minute based
        //  on duration of connection
        ///////////////////////////////////////////////////////////////
        /// <summary>
        ///     Gets the connection peaks.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <param name="desktopGroupUid">The desktop group uid.</param>
        /// <returns>
        ///     Returns the trend summarising the connection peaks.
        /// </returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public TrendSummary GetConnectionPeaks(
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime,
            Guid? desktopGroupUid)
        {
            // The query is pulled to the client with AsEnumerable, so the minute truncation and
            // grouping below run in memory. Each seconds value is dropped, so 10:15:42 and
            // 10:15:07 both land in the 10:15:00 bucket. Usage counts from every desktop group in
            // that minute are then summed. The sequence is lazy, so each use below runs the
            // database query again.
            var convSummaryCounts =
                this.BuildDesktopGroupedConnectionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)
                    .AsEnumerable()

                    // Extract collection of summaries per minute for each desktop group
                    .Select(summary => new { SummaryDate = new DateTime(summary.Month.Year, summary.Month.Month, summary.Month.Day, summary.Month.Hour, summary.Month.Minute, 0), summary })
                    .GroupBy(a => a.SummaryDate)
                    .Select(
                        g => new
                        {
                            g.Key,
                            CheckLoadSum = (double?)g.Sum(x => x.summary.CheckLoadEvaluatorUsageCount)
                        });

            // Each GroupBy key is already unique, so this is the number of minute buckets that
            // hold data. Zero means the query returned no rows.
            var totalDays = convSummaryCounts.Select(conv => conv.Key).Distinct().Count();
            if (totalDays == 0)
            {
                // With no rows there is no peak to report, so the caller gets a TrendSummary with
                // every member left at its default.
                return new TrendSummary();
            }

            /////////////////////////////////////////////////////
            // Done client side because EF cannot translate the Max operator
            // to a DB query
            var trendSummaryItem = convSummaryCounts.OrderByDescending(conv => conv.CheckLoadSum)
                .Select(conv => new TrendItem { Date = conv.Key, Value = conv.CheckLoadSum }).First();

            // Data carries only the single peak minute, not the whole series, and Average is fixed
            // at 0. Because OrderByDescending is stable, the earliest-enumerated minute wins when
            // several share the top sum. Null sums sort below every number, so a non-null minute
            // is chosen whenever one exists.
            var trendSummary = new TrendSummary
            {
                Data = new[] { trendSummaryItem },
                TotalPeak = trendSummaryItem.Value,
                Average = 0
            };

            // TotalPeak repeats the value of the one item in Data.
            return trendSummary;
        }

        #endregion

        #region Concurrent Session Trends

        ///////////////////////////////////////////////////////////////
        // 1. Concurrent Session Trends are a list of user sessions
        //
        // 2. Concurrent Session Trends are calculated per minute
        //  based on duration of connection
        ///////////////////////////////////////////////////////////////
        /// <summary>
        ///     Gets the concurrent session peaks.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <param name="desktopGroupUid">The desktop group uid.</param>
        /// <returns>Returns the trend summarising the Concurrent session peaks</returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public TrendSummary GetConcurrentSessionPeaks(
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime,
            Guid? desktopGroupUid)
        {
            // The query runs client side from here. Time is cut to whole minutes (for example
            // 09:30:59 becomes 09:30:00), and usage counts from all desktop groups in the same
            // minute are summed. The sequence is lazy, so the count and the sort below each run
            // the query again.
            var concurrentSessionCounts =
                this.BuildDesktopGroupedConcurrentSessionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)
                    .AsEnumerable()

                    // Extract collection of summaries per minute for each desktop group
                    .Select(summary => new { SummaryDate = new DateTime(summary.Time.Year, summary.Time.Month, summary.Time.Day, summary.Time.Hour, summary.Time.Minute, 0), summary })
                    .GroupBy(a => a.SummaryDate)
                    .Select(
                        g => new
                        {
                            g.Key,
                            CheckLoadSum = (double?)g.Sum(x => x.summary.CheckLoadEvaluatorUsageCount)
                        });

            // This counts distinct minute buckets. Zero only when the query yields no rows.
            var totalDays = concurrentSessionCounts.Select(conv => conv.Key).Distinct().Count();
            if (totalDays == 0)
            {
                // An empty range returns a TrendSummary with default members instead of reaching
                // First on an empty sequence.
                return new TrendSummary();
            }

            /////////////////////////////////////////////////////
            // Done client side because EF cannot translate the Max operator
            // to a DB query
            var trendSummaryItem =
                concurrentSessionCounts.OrderByDescending(conv => conv.CheckLoadSum)
                    .Select(conv => new TrendItem { Date = conv.Key, Value = conv.CheckLoadSum }).First();

            // Only the busiest minute is returned, and Average stays 0. Ties go to the first
            // minute met in enumeration order, and null sums sort last.
            var trendSummary = new TrendSummary
            {
                Data = new[] { trendSummaryItem },
                TotalPeak = trendSummaryItem.Value,
                Average = 0
            };

            // The caller reads the peak from both Data[0] and TotalPeak.
            return trendSummary;
        }

        #endregion

        #region Session Trends

        ///////////////////////////////////////////////////////////////
        // 1. Session Trends are a list of user sessions which need not
        //     be concurrent
        //
        // 2. Session Trends are calculated per user on daily basis
        ///////////////////////////////////////////////////////////////
        /// <summary>
        ///     Gets the user count peaks.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <param name="desktopGroupUid">The desktop group uid.</param>
        /// <returns>
        ///     Returns the trend summarising the user count peaks.
        /// </returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public TrendSummary GetSessionPeaks(
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime,
            Guid? desktopGroupUid)
        {
            // Session rows are grouped by their Month value cut to the minute, in memory after
            // AsEnumerable. Usage counts across desktop groups are summed per bucket. Every later
            // use of this lazy sequence runs the query again.
            var sessSummaryCounts =
                this.BuildDesktopGroupedSessionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)
                    .AsEnumerable()

                    // Extract collection of summaries for each desktop group
                    .Select(summary => new { SummaryDate = new DateTime(summary.Month.Year, summary.Month.Month, summary.Month.Day, summary.Month.Hour, summary.Month.Minute, 0), summary })
                    .GroupBy(a => a.SummaryDate)
                    .Select(
                        g => new
                        {
                            g.Key,
                            CheckLoadSum = (double?)g.Sum(x => x.summary.CheckLoadEvaluatorUsageCount)
                        });

            // This is the number of distinct minute buckets. Zero means no session rows matched
            // the range and group filter.
            var totalDays = sessSummaryCounts.Select(conv => conv.Key).Distinct().Count();
            if (totalDays == 0)
            {
                // With no data, a default TrendSummary is returned, which also keeps First below
                // from running on an empty sequence.
                return new TrendSummary();
            }

            /////////////////////////////////////////////////////
            // Done client side because EF cannot translate the Max operator
            // to a DB query
            var trendSummaryItem = sessSummaryCounts.OrderByDescending(conv => conv.CheckLoadSum)
                .Select(conv => new TrendItem { Date = conv.Key, Value = conv.CheckLoadSum }).First();

            // Data holds just the peak bucket, and Average is always 0 here. On a tie, the first
            // bucket in enumeration order is kept.
            var trendSummary = new TrendSummary
            {
                Data = new[] { trendSummaryItem },
                TotalPeak = trendSummaryItem.Value,
                Average = 0
            };

            // TotalPeak equals the value of the single item in Data.
            return trendSummary;
        }

        /// <summary>
        ///     Gets the session summaries.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <param name="desktopGroupUid">The desktop group uid array.</param>
        /// <returns>Returns all the desktop groups with their user sessions information</returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public IEnumerable<SessionSummary> GetSessionSummaries(
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime,
            Guid? desktopGroupUid)
        {
            // There are two phases per source. First, rows are grouped by desktop group and Month:
            // session rows count distinct users, and connection rows count rows. Then the
            // per-Month counts are reduced to an average and a maximum per group. Example: Month
            // counts 2, 4 and 6 give an average of 4 and a peak of 6. Only the Id of the desktop
            // group survives into each summary.
            var dataTransfers = this.BuildDesktopGroupedSessionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)

                // Using anonymous type his is just an info holder and then generating a group based on it.
                // Its not getting used anywhere and is purely a design choice of which DGs are seld and which DG summaries i have
                .Select(
                    summary => new
                    {
                        summary.SummaryDate,
                        summary.DesktopGroup,
                        summary.HostedMachine,
                        summary.UserId,
                        summary.Id,
                        summary.Month
                    })

                // Need to select unique user count and peak users count and average users
                // First get the time, desktop group and desktop (based on type) to extract uniqueness.
                // Docs here to decide uniqueness are here http://msdn.microsoft.com/en-us/library/bb534337.aspx
                // Always do anything which could a type that can be aggregated using sql into 
                // AsEnumerable
                .Select(
                    summary => new
                    {
                        DesktopGroup = new DesktopGroupDataTransfer
                        {
                            Id = summary.DesktopGroup.Id,
                            Name = summary.DesktopGroup.Name
                        },
                        summary.Month,
                        summary.UserId
                    })
                .GroupBy(
                    a => new
                    {
                        a.DesktopGroup.Id,
                        a.Month
                    })
                .Select(
                    timeGroup => new
                    {
                        timeGroup.Key.Id, timeGroup.Key.Month,
                        UserCount = timeGroup.Select(x => x.UserId).Distinct().Count()
                    })
                
                // Down to desktop group and user count which we can take as session count per desktop group
                
                // Calculate number of sessions per desktop group, per day
                .GroupBy(a => new { a.Id })
                .Select(
                    countGroup => new SessionSummary
                    {
                        AverageUserCount = countGroup.Average(c => c.UserCount),
                        PeakUserCount = countGroup.Max(c => c.UserCount),
                        DesktopGroup = new DesktopGroupDataTransfer { Id = countGroup.Key.Id },
                    })
                .AsEnumerable()
                
                // This puts us into a list of entries, one per desktopgroup (per day) with peak (session count) for the day,
                // average (session count) of the day and total session count for the day
                .Concat(
                    this.BuildDesktopGroupedConnectionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)
                        .Select(
                            summary => new
                            {
                                summary.Month,
                                summary.DesktopGroup,
                                summary.Id
                            })

                        // Need to select unique user count and peak users count and average users count per desktop group
                        // First get the time, desktop group and desktop (based on type) to extract uniqueness.
                        // Docs here to decide uniqueness are here http://msdn.microsoft.com/en-us/library/bb534337.aspx
                        // Always do anything which could a type that can be aggregated using sql into 
                        // AsEnumerable
                        .Select(
                            summary => new
                            {
                                DesktopGroup = new DesktopGroupDataTransfer
                                {
                                    Id = summary.DesktopGroup.Id,
                                    Name = summary.DesktopGroup.Name
                                },
                                summary.Month
                            })
                        .GroupBy(
                            a => new
                            {
                                DesktopGroupId = a.DesktopGroup.Id,
                                a.Month
                            })
                        .Select(
                            timeGroup => new
                            {
                                timeGroup.Key.DesktopGroupId,
                                timeGroup.Key.Month,
                                
                                // Session count (which has a unique index on the db)
                                // is the same as count of users per time period
                                UserCount = timeGroup.Count()
                            })
                        
                        // Down to desktop group and user count which we can take as session count per desktop group

                        // Calculate number of sessions per desktop group, per day
                        .GroupBy(a => new { Id = a.DesktopGroupId })
                        .Select(
                            countGroup => new SessionSummary()
                            {
                                AverageUserCount = countGroup.Average(c => c.UserCount),
                                PeakUserCount = countGroup.Max(c => c.UserCount),
                                DesktopGroup = new DesktopGroupDataTransfer { Id = countGroup.Key.Id },
                                IsActiveUser = false
                            })
                        .AsEnumerable())

                // This puts us into a list of entries, one per desktopgroup (per day) with peak (session count) for the day,
                // average (session count) of the day and total session count for the day
                .GroupBy(a => new { Id = a.DesktopGroup.Id })
                .Select(
                    countGroup => new
                    {
                        NoOfPeakUsers = countGroup.Sum(cg => cg.PeakUserCount),
                        countGroup.Key.Id,
                        countGroup,
                    })

                // For each peak key create a group, and sum the remaining
                .GroupBy(a => new { a.NoOfPeakUsers })
                .Select(
                    cg => new SessionSummary
                    {
                        DesktopGroup = new DesktopGroupDataTransfer { Id = cg.First().Id },
                        AverageUserCount = cg.Sum(cgt => cgt.countGroup.Sum(cgti => cgti.AverageUserCount)),
                        PeakUserCount = cg.Key.NoOfPeakUsers,
                        IsActiveUser = cg.First().countGroup.Any(x => x.IsActiveUser)
                    })
                .AsEnumerable()
                .ToList();

            // Unique users per desktop group are taken from both the session and the connection
            // queries, and merged into the list built above. A user found in both sources is
            // counted once in each, so the two counts are added without de-duplication. For
            // example, 5 session users plus 3 connection users gives 8.
            foreach (var desktopGroup in this.BuildDesktopGroupedSessionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)

                // Need to select unique user count and peak users count and average users count per desktop group
                // First get the time, desktop group and desktop (based on type) to extract uniqueness.
                // Docs here to decide uniqueness are here http://msdn.microsoft.com/en-us/library/bb534337.aspx
                // Always do anything which could a type that can be aggregated using sql into 
                .Select(
                    sess => new
                    {
                        sess.DesktopGroup,
                        sess.UserId
                    })
                .GroupBy(sess => new { Id = sess.DesktopGroup.Id })
                .Select(
                    sessGroup => new SessionSummary
                    {
                        UniqueUserCount = sessGroup.Select(s => s.UserId).Distinct().Count(),
                        DesktopGroup = new DesktopGroupDataTransfer { Id = sessGroup.Key.Id }
                    })
                .AsEnumerable()
                 .Concat(this.BuildDesktopGroupedConnectionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)
                     .Select(
						sess => new
						{
							sess.DesktopGroup,
							sess.UserId
						})
						.GroupBy(sess => new { Id = sess.DesktopGroup.Id })
                .Select(
                sessGroup => new SessionSummary
                {
                    UniqueUserCount = sessGroup.Select(s => s.UserId).Distinct().Count(),
                    DesktopGroup = new DesktopGroupDataTransfer { Id = sessGroup.Key.Id },
                    IsActiveUser = false
                })
                .AsEnumerable()))
            {
                // Matching is by desktop group Id only. The first entry with that Id receives the
                // count.
                var dbDataTransfer = dataTransfers.FirstOrDefault(x => x.DesktopGroup.Id == desktopGroup.DesktopGroup.Id);
                // A group that appears here but not in the list built above has no peak or average
                // computed for it.
                if (dbDataTransfer == null)
                {
                    // The group is appended as is, so only UniqueUserCount and the group Id are
                    // set on it.
                    dataTransfers.Add(desktopGroup);
                    // A new entry has its count already, so the addition below must be skipped to
                    // avoid counting it twice.
                    continue;
                }

                // Counts from the session source and the connection source accumulate onto the
                // same entry.
                dbDataTransfer.UniqueUserCount += desktopGroup.UniqueUserCount;
            }

            // The result is the materialised list. Entries merged by the earlier GroupBy on peak
            // carry the Id of the first group in that bucket. Their AverageUserCount is the sum of
            // the averages of every group in the bucket.
            return dataTransfers.AsEnumerable();
        }

        /// <summary>
        ///     Gets the session trends.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <param name="desktopGroupUid">The desktop group uid.</param>
        /// <returns>Similar to other get trends. returns the trend summarising different session information.</returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public TrendSummary GetSessionTrends(
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime,
            Guid? desktopGroupUid)
        {
            // Minutes are bucketed on the client, and SessionCountValue is summed across desktop
            // groups per minute. For example, groups reporting 3 and 4 in the same minute give 7.
            // The sequence is lazy and is enumerated again for Data and for TotalPeak.
            var sessionCounts =
                this.BuildDesktopGroupedSessionQuery(dateParamStartTime, dateParamEndTime, desktopGroupUid)
                    .AsEnumerable()

                    // Extract collection of summaries per minute for each desktop group
                    .Select(summary => new { SummaryDate = new DateTime(summary.Month.Year, summary.Month.Month, summary.Month.Day, summary.Month.Hour, summary.Month.Minute, 0), summary })
                    .GroupBy(a => a.SummaryDate)
                    .Select(
                        g => new { g.Key, SessionCountSum = (double?)g.Sum(x => x.summary.SessionCountValue) });

            // Nothing guards against an empty range here. With no rows, First throws
            // InvalidOperationException, and a null top sum makes .Value throw as well.
            var trendSummary = new TrendSummary
            {
                Data = sessionCounts.Select(
                    sessionCountGroup => new TrendItem
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.SessionCountSum
                    })
                .OrderBy(x => x.Date),
                TotalPeak =
                    sessionCounts.OrderByDescending(sc => sc.SessionCountSum)
                    .First()
                    .SessionCountSum.Value
            };

            // Data is ordered by minute and is only evaluated when the caller enumerates it, so
            // the query runs once more at that point.
            return trendSummary;
        }
        #endregion

        #region LogOn Duration Trends

        /// <summary>
        ///     Gets the connect logon duration trends.
        /// </summary>
        /// <param name="desktopGroupIds">The desktop group ids.</param>
        /// <param name="statusIds">The status ids.</param>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <returns>Logon trends times per day for all the date range</returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public LogOnDurationTrends GetConnectLogonDurationTrends(
            IEnumerable<Guid> desktopGroupIds,
            IEnumerable<ConnectionStatus> statusIds,
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime)
        {
            // Grouping tooltip of graph by StartDate value.
            var groupedConnections = this.BuildLogonDurationItemQuery(
                desktopGroupIds,
                statusIds,
                dateParamStartTime,
                dateParamEndTime, false).ToList().WithCancellation(System.Threading.CancellationToken.None)
                .GroupBy(connection => connection.StartDate);

            /////////////////////////////////////////////////////
            // Sum the splits across connections which has the same start time
            var data = groupedConnections.Select(
                gp => new
                {
                    gp.Key,
                    ConnectionDuration = gp.Sum(g => g.ConnectionDuration),
                    LogonDuration = gp.Sum(g => g.LogonDuration),
                    BrokeringDuration = gp.Sum(g => g.BrokeringDuration),
                    MachineCreationDuration = gp.Sum(g => g.MachineCreationDuration),
                    MachineStartDuration = gp.Sum(g => g.MachineStartDuration),
                    DesktopVirtualizationDuration = gp.Sum(g => g.DesktopVirtualizationDuration),
                    DesktopStartDuration = gp.Sum(g => g.DesktopStartDuration),
                    DirectoryServicesDuration = gp.Sum(g => g.DirectoryServicesDuration),
                    ProfileLoadDuration = gp.Sum(g => g.ProfileLoadDuration),
                    GPOsDuration = gp.Sum(g => g.GPOsDuration),
                    LogonScriptsDuration = gp.Sum(g => g.LogonScriptsDuration),
                    MaintenanceModeDuration = gp.Sum(g => g.MaintenanceModeDuration),
                    StartDuration = gp.Sum(g => g.StartDuration),
                    SessionReconnectionDuration = gp.Sum(g => g.SessionReconnectionDuration),
                    CasUserAssignmentDuration = gp.Sum(g => g.CasUserAssignmentDuration),
                })
                .Select(
                    logonDuration => new GroupedLogOnDurationTrendItem
                    {
                        StartDate = logonDuration.Key,
                        AverageConnectionDuration = logonDuration.ConnectionDuration,
                        AverageLogOnDuration = logonDuration.LogonDuration,
                        AverageBrokeringDuration = logonDuration.BrokeringDuration,
                        AverageMachineCreationDuration =
                            logonDuration.MachineCreationDuration,
                        AverageMachineStartDuration = logonDuration.MachineStartDuration,
                        AverageDesktopVirtualizationDuration =
                            logonDuration.DesktopVirtualizationDuration,
                        AverageDesktopStartDuration = logonDuration.DesktopStartDuration,
                        AverageDirectoryServicesDuration =
                            logonDuration.DirectoryServicesDuration,
                        AverageProfileLoadDuration = logonDuration.ProfileLoadDuration,
                        AverageGPOsDuration = logonDuration.GPOsDuration,
                        AverageLogonScriptsDuration = logonDuration.LogonScriptsDuration,
                        AverageMaintenanceModeDuration = logonDuration.MaintenanceModeDuration,
                        AverageStartDuration = logonDuration.StartDuration,
                        AverageSessionReconnectionDuration =
                            logonDuration.SessionReconnectionDuration,
                        AverageCasUserAssignmentDuration = logonDuration.CasUserAssignmentDuration,
                        Count = logonDuration.Key != default(DateTime) ? 1 : 0
                    })
                .GroupBy(connection => connection.StartDate.Date.Add(connection.StartDate.TimeOfDay));

            /////////////////////////////////////////////////////
            // Calculate the averages
            var result = new LogOnDurationTrends
            {
                Average =
                    data.Select(
                        gp =>
                        new GroupedLogOnDurationTrendItem
                        {
                            AverageConnectionDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageConnectionDuration),

                            AverageLogOnDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageLogOnDuration),
                            AverageBrokeringDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageBrokeringDuration),
                            AverageMachineCreationDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageMachineCreationDuration),
                            AverageMachineStartDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageMachineStartDuration),
                            AverageDesktopVirtualizationDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDesktopVirtualizationDuration),
                            AverageDesktopStartDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDesktopStartDuration),
                            AverageDirectoryServicesDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDirectoryServicesDuration),
                            AverageProfileLoadDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageProfileLoadDuration),
                            AverageGPOsDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageGPOsDuration),
                            AverageLogonScriptsDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageLogonScriptsDuration),
                            AverageMaintenanceModeDuration = gp.Average(g => g.AverageMaintenanceModeDuration),
                            AverageStartDuration =
                                                    gp.Average(
                                                        g =>
                                                        g.AverageStartDuration),
                            AverageSessionReconnectionDuration =
                                                    gp.Average(
                                                        g => g.AverageSessionReconnectionDuration),
                            AverageCasUserAssignmentDuration = gp.Average(g => g.AverageCasUserAssignmentDuration),
                        }),
                Data = data.Select(
                    gp => new LogOnDurationTrendItem
                    {
                        Date = gp.Key,
                        Value =
                            gp.Average(
                                g =>
                                g.AverageConnectionDuration)
                        
                    }),
                SolidData = data.Select(
                    gp => new LogOnDurationTrendItem
                    {
                        Date = gp.Key,
                        Value =
                            gp.Average(
                                g =>
                                g.SolidAverageConnectionDuration)
                    }),
                DashedData = data.Select(
                    gp => new LogOnDurationTrendItem
                    {
                        Date = gp.Key,
                        Value =
                            gp.Average(
                                g =>
                                g.DashedAverageConnectionDuration)
                    })
            };

            // Data, SolidData, DashedData and Average are lazy projections over data. Each one
            // regroups the connection list when enumerated, and the database is not queried again.
            return result;
        }

        /// <summary>
        /// Calculates logon duration grouped by week day
        /// </summary>
        /// <param name="desktopGroupIds">Desktop Group ID</param>
        /// <param name="statusIds">Connection Status IDs</param>
        /// <param name="dateParamStartTime">Analytics start time</param>
        /// <param name="dateParamEndTime">Analytics end time</param>
        /// <returns>Logon durations grouped by week day</returns>
        public LogOnDurationTrendGrouped GetConnectLogonDurationTrendsGroupedByWeekDay(
            IEnumerable<Guid> desktopGroupIds,
            IEnumerable<ConnectionStatus> statusIds,
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime)
        {
            // Grouping tooltip of graph by StartDate value.
            var connections = this.BuildLogonDurationItemQuery(
                desktopGroupIds,
                statusIds,
                dateParamStartTime,
                dateParamEndTime, false).ToList().WithCancellation(System.Threading.CancellationToken.None)
                .GroupBy(connection => connection.StartDate.DayOfWeek);

            /////////////////////////////////////////////////////
            // Sum the splits across connections which has the same start time
            var data = connections.Select(
                gp => new
                {
                    gp.Key,
                    ConnectionDuration = gp.Sum(g => g.ConnectionDuration),
                    LogonDuration = gp.Sum(g => g.LogonDuration),
                    BrokeringDuration = gp.Sum(g => g.BrokeringDuration),
                    MachineCreationDuration = gp.Sum(g => g.MachineCreationDuration),
                    MachineStartDuration = gp.Sum(g => g.MachineStartDuration),
                    DesktopVirtualizationDuration = gp.Sum(g => g.DesktopVirtualizationDuration),
                    DesktopStartDuration = gp.Sum(g => g.DesktopStartDuration),
                    DirectoryServicesDuration = gp.Sum(g => g.DirectoryServicesDuration),
                    ProfileLoadDuration = gp.Sum(g => g.ProfileLoadDuration),
                    GPOsDuration = gp.Sum(g => g.GPOsDuration),
                    LogonScriptsDuration = gp.Sum(g => g.LogonScriptsDuration),
                    MaintenanceModeDuration = gp.Sum(g => g.MaintenanceModeDuration),
                    StartDuration = gp.Sum(g => g.StartDuration),
                    SessionReconnectionDuration = gp.Sum(g => g.SessionReconnectionDuration),
                    CasUserAssignmentDuration = gp.Sum(g => g.CasUserAssignmentDuration)
                })
                .Select(
                    logonDuration => new GroupedLogOnDurationTrendItem
                    {
                        StartDayOfWeek = logonDuration.Key,
                        AverageConnectionDuration = logonDuration.ConnectionDuration,
                        AverageLogOnDuration = logonDuration.LogonDuration,
                        AverageBrokeringDuration = logonDuration.BrokeringDuration,
                        AverageMachineCreationDuration =
                            logonDuration.MachineCreationDuration,
                        AverageMachineStartDuration = logonDuration.MachineStartDuration,
                        AverageDesktopVirtualizationDuration =
                            logonDuration.DesktopVirtualizationDuration,
                        AverageDesktopStartDuration = logonDuration.DesktopStartDuration,
                        AverageDirectoryServicesDuration =
                            logonDuration.DirectoryServicesDuration,
                        AverageProfileLoadDuration = logonDuration.ProfileLoadDuration,
                        AverageGPOsDuration = logonDuration.GPOsDuration,
                        AverageLogonScriptsDuration = logonDuration.LogonScriptsDuration,
                        AverageMaintenanceModeDuration = logonDuration.MaintenanceModeDuration,
                        AverageStartDuration = logonDuration.StartDuration,
                        AverageSessionReconnectionDuration =
                            logonDuration.SessionReconnectionDuration,
                        AverageCasUserAssignmentDuration = logonDuration.CasUserAssignmentDuration,
                        Count = logonDuration.Key != 0 ? 1 : 0
                    })
                    .GroupBy(item => item.StartDayOfWeek);

            // Durations are summed per DayOfWeek across every week in the range. Count is 0 only
            // for the Sunday group, because DayOfWeek.Sunday has the value 0 and every other day
            // is non-zero.
            var result = new LogOnDurationTrendGrouped
            {
                Average =
                    data.Select(
                        gp =>
                        new GroupedLogOnDurationTrendItem
                        {
                            StartDayOfWeek = gp.Key,
                            AverageConnectionDuration =
                                            gp.Average(g => g.AverageConnectionDuration),
                            AverageLogOnDuration =
                                            gp.Average(g => g.AverageLogOnDuration),
                            AverageBrokeringDuration =
                                            gp.Average(g => g.AverageBrokeringDuration),
                            AverageMachineCreationDuration =
                                            gp.Average(
                                                g => g.AverageMachineCreationDuration),
                            AverageMachineStartDuration =
                                            gp.Average(
                                                g => g.AverageMachineStartDuration),
                            AverageDesktopVirtualizationDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDesktopVirtualizationDuration),
                            AverageDesktopStartDuration =
                                            gp.Average(
                                                g => g.AverageDesktopStartDuration),
                            AverageDirectoryServicesDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDirectoryServicesDuration),
                            AverageProfileLoadDuration =
                                            gp.Average(
                                                g => g.AverageProfileLoadDuration),
                            AverageGPOsDuration = gp.Average(g => g.AverageGPOsDuration),
                            AverageLogonScriptsDuration =
                                            gp.Average(
                                                g => g.AverageLogonScriptsDuration),
                            AverageMaintenanceModeDuration =
                                            gp.Average(
                                                g => g.AverageMaintenanceModeDuration),
                            AverageStartDuration = gp.Average(g => g.AverageStartDuration),
                            AverageSessionReconnectionDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageSessionReconnectionDuration),
                            AverageCasUserAssignmentDuration =
                                            gp.Average(
                                                g => g.AverageCasUserAssignmentDuration)
                        }),
                Data = data.Select(
                    gp => new GroupedLogOnDurationTrendItem
                    {
                        StartDayOfWeek = gp.Key,
                        AverageConnectionDuration = gp.Average(g => g.AverageConnectionDuration)
                    }),
                SolidData = data.Select(
                    gp => new GroupedLogOnDurationTrendItem
                    {
                        StartDayOfWeek = gp.Key,
                        AverageConnectionDuration =
                            gp.Average(g => g.SolidAverageConnectionDuration)
                    }),
                DashedData = data.Select(
                    gp => new GroupedLogOnDurationTrendItem
                    {
                        StartDayOfWeek = gp.Key,
                        AverageConnectionDuration =
                            gp.Average(g => g.DashedAverageConnectionDuration)
                    })
            };

            // The members of the result are deferred projections over the in-memory list, so they
            // can be enumerated without another database call.
            return result;
        }

        /// <summary>
        /// Calculates logon duration trend grouped data by Month 
        /// </summary>
        /// <param name="desktopGroupIds"> Desktop group ID</param>
        /// <param name="statusIds">Connection status Ids</param>
        /// <param name="dateParamStartTime">Start time</param>
        /// <param name="dateParamEndTime">End time</param>
        /// <returns>Logon duration trend grouped data by month</returns>
        public LogOnDurationTrendGrouped GetConnectLogonDurationTrendsGroupedByMonth(
            IEnumerable<Guid> desktopGroupIds,
            IEnumerable<ConnectionStatus> statusIds,
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime)
        {
            // Grouping tooltip of graph by StartDate value.
            var connections =
                this.BuildLogonDurationItemQuery(desktopGroupIds, statusIds, dateParamStartTime, dateParamEndTime, false)
                .ToList().WithCancellation(System.Threading.CancellationToken.None)
                    .Select(connection => new { connection.StartDate.Month, connection })
                    .GroupBy(a => a.Month);

            /////////////////////////////////////////////////////
            // Sum the splits across connections which has the same start time
            var data = connections.Select(
                gp => new
                {
                    gp.Key,
                    ConnectionDuration = gp.Sum(g => g.connection.ConnectionDuration),
                    LogonDuration = gp.Sum(g => g.connection.LogonDuration),
                    BrokeringDuration = gp.Sum(g => g.connection.BrokeringDuration),
                    MachineCreationDuration = gp.Sum(g => g.connection.MachineCreationDuration),
                    MachineStartDuration = gp.Sum(g => g.connection.MachineStartDuration),
                    DesktopVirtualizationDuration = gp.Sum(g => g.connection.DesktopVirtualizationDuration),
                    DesktopStartDuration = gp.Sum(g => g.connection.DesktopStartDuration),
                    DirectoryServicesDuration = gp.Sum(g => g.connection.DirectoryServicesDuration),
                    ProfileLoadDuration = gp.Sum(g => g.connection.ProfileLoadDuration),
                    GPOsDuration = gp.Sum(g => g.connection.GPOsDuration),
                    LogonScriptsDuration = gp.Sum(g => g.connection.LogonScriptsDuration),
                    MaintenanceModeDuration = gp.Sum(g => g.connection.MaintenanceModeDuration),
                    StartDuration = gp.Sum(g => g.connection.StartDuration),
                    SessionReconnectionDuration = gp.Sum(g => g.connection.SessionReconnectionDuration),
                    CasUserAssignmentDuration = gp.Sum(g => g.connection.CasUserAssignmentDuration)
                })
                .Select(
                    logonDuration => new GroupedLogOnDurationTrendItem
                    {
                        StartMonth = logonDuration.Key,
                        AverageConnectionDuration = logonDuration.ConnectionDuration,
                        AverageLogOnDuration = logonDuration.LogonDuration,
                        AverageBrokeringDuration = logonDuration.BrokeringDuration,
                        AverageMachineCreationDuration =
                            logonDuration.MachineCreationDuration,
                        AverageMachineStartDuration = logonDuration.MachineStartDuration,
                        AverageDesktopVirtualizationDuration =
                            logonDuration.DesktopVirtualizationDuration,
                        AverageDesktopStartDuration = logonDuration.DesktopStartDuration,
                        AverageDirectoryServicesDuration =
                            logonDuration.DirectoryServicesDuration,
                        AverageProfileLoadDuration = logonDuration.ProfileLoadDuration,
                        AverageGPOsDuration = logonDuration.GPOsDuration,
                        AverageLogonScriptsDuration = logonDuration.LogonScriptsDuration,
                        AverageMaintenanceModeDuration = logonDuration.MaintenanceModeDuration,
                        AverageStartDuration = logonDuration.StartDuration,
                        AverageSessionReconnectionDuration =
                            logonDuration.SessionReconnectionDuration,
                        AverageCasUserAssignmentDuration =
                            logonDuration.CasUserAssignmentDuration
                    })
                    .GroupBy(item => item.StartMonth);

            // Grouping uses only the month number, 1 to 12. January of two different years
            // therefore falls into the same bucket, and its durations are summed together.
            var result = new LogOnDurationTrendGrouped
            {
                Average =
                    data.Select(
                        gp =>
                        new GroupedLogOnDurationTrendItem
                        {
                            StartMonth = gp.Key,
                            AverageConnectionDuration =
                                            gp.Average(g => g.AverageConnectionDuration),
                            AverageLogOnDuration =
                                            gp.Average(g => g.AverageLogOnDuration),
                            AverageBrokeringDuration =
                                            gp.Average(g => g.AverageBrokeringDuration),
                            AverageMachineCreationDuration =
                                            gp.Average(
                                                g => g.AverageMachineCreationDuration),
                            AverageMachineStartDuration =
                                            gp.Average(
                                                g => g.AverageMachineStartDuration),
                            AverageDesktopVirtualizationDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDesktopVirtualizationDuration),
                            AverageDesktopStartDuration =
                                            gp.Average(
                                                g => g.AverageDesktopStartDuration),
                            AverageDirectoryServicesDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageDirectoryServicesDuration),
                            AverageProfileLoadDuration =
                                            gp.Average(
                                                g => g.AverageProfileLoadDuration),
                            AverageGPOsDuration = gp.Average(g => g.AverageGPOsDuration),
                            AverageLogonScriptsDuration =
                                            gp.Average(
                                                g => g.AverageLogonScriptsDuration),
                            AverageMaintenanceModeDuration =
                                            gp.Average(
                                                g => g.AverageMaintenanceModeDuration),
                            AverageStartDuration = gp.Average(g => g.AverageStartDuration),
                            AverageSessionReconnectionDuration =
                                            gp.Average(
                                                g =>
                                                g.AverageSessionReconnectionDuration),
                            AverageCasUserAssignmentDuration =
                                            gp.Average(
                                                g => g.AverageCasUserAssignmentDuration)
                        }),
                Data = data.Select(
                    gp => new GroupedLogOnDurationTrendItem
                    {
                        StartMonth = gp.Key,
                        AverageConnectionDuration = gp.Average(g => g.AverageConnectionDuration)
                    }),
                SolidData = data.Select(
                    gp => new GroupedLogOnDurationTrendItem
                    {
                        StartMonth = gp.Key,
                        AverageConnectionDuration =
                            gp.Average(g => g.SolidAverageConnectionDuration)
                    }),
                DashedData = data.Select(
                    gp => new GroupedLogOnDurationTrendItem
                    {
                        StartMonth = gp.Key,
                        AverageConnectionDuration =
                            gp.Average(g => g.DashedAverageConnectionDuration)
                    })
            };

            // Unlike the date and weekday variants, Count is never set on these items, so it keeps
            // its default.
            return result;
        }
        #endregion

        #region Session Failure Trends
        /// <summary>
        ///     Gets the connection failure trends.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <returns>Returns the trend summarising the connection failures</returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public TrendSummary GetConnectionFailureTrends(DateTime? dateParamStartTime, DateTime? dateParamEndTime)
        {
            // Truncation to the day runs in the database through DbFunctions.TruncateTime.
            // StartDate is used when it is present and CreatedDate otherwise. A null result lands
            // in the DateTime.MinValue bucket instead of being dropped. Each failure row counts
            // once toward its day.
            var failureGroupings = 
            this.BuildConnectionFailureSummaryQuery(dateParamStartTime, dateParamEndTime)

                // Extract collection of peak summaries per day
                .Select(
                    trendItem =>
                    new
                    {
                        DayOnlyTime =
                                            (trendItem.StartDate.HasValue
                                                 ? DbFunctions.TruncateTime(trendItem.StartDate)
                                                 : DbFunctions.TruncateTime(trendItem.CreatedDate))
                    })
                .AsEnumerable()
                .Select(
                    itemSummary =>
                    new
                    {
                        SimpleDate =
                                            itemSummary.DayOnlyTime.HasValue
                                                ? itemSummary.DayOnlyTime.Value.Date
                                                : DateTime.MinValue
                    })
                .GroupBy(itemSummary => itemSummary.SimpleDate);

            // Data is ordered by day and counts failures per day. For example, three failures on
            // one date give a Value of 3 for that date.
            var trendSummary = new TrendSummary()
                                   {
                                       Data =
                                           failureGroupings.Select(
                                               failureGrouping => new TrendItem
                                                                      {
                                                                          Date = failureGrouping.Key, 
                                                                          Value = failureGrouping.Count()
                                                                      })
                                               .OrderBy(x => x.Date)
                                   };

            // This enumerates the grouping, which runs the database query again. An empty range
            // returns Data as an empty sequence and TotalPeak at its default.
            if (failureGroupings.Count() == 0)
            {
                // Returning here keeps Last from running on an empty sequence, which would throw.
                return trendSummary;
            }

            //Peak failures
            trendSummary.TotalPeak = trendSummary.Data.OrderBy(x => x.Value).Last().Value;

            // TotalPeak is the largest daily failure count. Sorting ascending and taking Last
            // picks the last of any tied maxima.
            return trendSummary;
        }

        /// <summary>
        ///     Gets the failed logon summaries.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <returns>
        ///     Summary of connections and its associated failure detail.
        /// </returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public IEnumerable<KeyValuePair<FailureLogSummary, int>> GetFailedLogonSummaries(
            DateTime? dateParamStartTime,
            DateTime? dateParamEndTime)
        {
            // Everything after AsEnumerable runs in memory. The name falls back in order: the
            // desktop group name, then the catalog name, then the machine Uid, and finally an
            // empty string when there is no machine. Rows are grouped by the FailureLogSummary
            // itself, so the count depends on how that type defines equality. Day keeps the full
            // timestamp rather than the date alone. The list is materialised before it is
            // returned.
            return this.BuildConnectionFailureSummaryQuery(dateParamStartTime, dateParamEndTime)
                .AsEnumerable()
                .Select(
                    item => new FailureLogSummary
                                {
                                    FailurePath =
                                        (FailurePath)item.FailurePath,
                                    FailureDuration = (double)item.FailureDuration,
                                    Day =
                                        item.StartDate.HasValue
                                            ? item.StartDate.Value
                                            : item.CreatedDate,
                                    MachineOrDeliveryGroupName =
                                             item.DesktopGroup != null
                                                 ? item.DesktopGroup.Name
                                                 : item.HostedMachine != null
                                                    ? item.HostedMachine.Catalog != null ? item.HostedMachine.Catalog.Name : item.HostedMachine.Uid
                                                    : string.Empty
                                })
                .GroupBy(item => item)
                .Select(item => new KeyValuePair<FailureLogSummary, int>(item.Key, item.Count()))
                .ToList();
        }

        /// <summary>
        ///     Gets the failed logon trends.
        /// </summary>
        /// <param name="dateParamStartTime">The date parameter start time.</param>
        /// <param name="dateParamEndTime">The date parameter end time.</param>
        /// <returns>
        ///     Returns the trend summarising failed logon attempt trend items.
        /// </returns>
        /// <exception cref="Obrotro.Monitor.Repository.Exceptions.DatabaseInvalidOperationException"> in case of null reference. </exception>
        public TrendSummary GetFailedLogonTrends(DateTime? dateParamStartTime, DateTime? dateParamEndTime)
        {
            // This is the same bucketing as the connection failure trend, but it is done entirely
            // on the client. Day is StartDate.Date when StartDate is set, otherwise
            // CreatedDate.Date, so there is no MinValue bucket here. The grouping is lazy and runs
            // the query once per enumeration.
            var failureGroupings = this.BuildConnectionFailureSummaryQuery(dateParamStartTime, dateParamEndTime)
                .AsEnumerable()
                .Select(
                    itemSummary => new
                                       {
                                           SimpleDate =
                                               itemSummary.StartDate.HasValue
                                                   ? itemSummary.StartDate.Value.Date
                                                   : itemSummary.CreatedDate.Date,
                                           ItemSummary = itemSummary
                                       })
                .GroupBy(itemSummary => itemSummary.SimpleDate);
            // Data is one item per calendar day, ordered by date, and each Value is the number of
            // failed rows for that day.
            var trendSummary = new TrendSummary()
                                   {
                                       Data = failureGroupings.Select(
                                           failureGrouping=>new TrendItem
                                                                {
                                                                    Date = failureGrouping.Key, 
                                                                    Value = failureGrouping.Count()
                                                                })
                                               .OrderBy(x => x.Date)
                                   };

            // This runs the query again. With no failures, Data is empty and TotalPeak keeps its
            // default.
            if (failureGroupings.Count() == 0)
            {
                // An early return is needed because Last below throws on an empty sequence.
                return trendSummary;
            }

            // Peak relates to the largest failure count of any path within the time range
            trendSummary.TotalPeak = trendSummary.Data.OrderBy(x => x.Value).Last().Value;

            // TotalPeak holds the highest single-day failure count in the range.
            return trendSummary;
        }
        #endregion
    }
}
