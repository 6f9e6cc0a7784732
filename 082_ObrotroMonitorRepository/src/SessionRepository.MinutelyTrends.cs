/*
 * Builds per-minute trend lists and a data-transfer user summary from summary tables reached
 * through the inherited dbContext. Each trend method filters rows to the window after DateFrom up
 * to and including DateTo and materializes them with ToList. It then truncates each timestamp to
 * the whole minute in memory, groups by that minute and keeps the largest value per group as a
 * TrendItem. GetPeakDataTransferSummary instead collapses connection statistics to one row per
 * minute, session and failure code, counts distinct users per minute and desktop group, then
 * averages and peaks those counts per group.
 */
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Runtime.Caching;
using DesktopKindType = Obrotro.Monitor.Model.Enums.DesktopKind;
using static Obrotro.Monitor.Model.FormattedBreakdown;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Repository class for session data.
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
        #region session

        #region concurrency

        /// <summary>
        /// Gets concurrent session count grouped by minutes.
        /// </summary>
        /// <param name="argument">query argument</param>
        /// <returns>List of count grouped by minutes</returns>
        public List<TrendItem> GetSessionConcurrentCountInMinutes(TrendArgument argument)
        {
            // The trace message records the requested window before the query runs.
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg($"Querying concurrent session count in minutes between {argument.DateFrom} and {argument.DateTo}");

            // DeliveryType is compared with the string form of argument.DesktopType, so only rows
            // of the requested desktop type are read.
            var queryResult = (from summary in this.dbContext.MinutelySessionConcurrencySummaries
                               where summary.SummaryDate > argument.DateFrom &&
                                       summary.SummaryDate <= argument.DateTo &&
                                       summary.DeliveryType == argument.DesktopType.ToString()
                               select new
                               {
                                   // Nothing beyond the raw timestamp and peak is selected here;
                                   // truncation and grouping happen after ToList, in memory.
                                   Minute= summary.SummaryDate,
                                   Count = summary.PeakConcurrentSessions
                               }
            ).ToList();

            // Seconds and fractions are dropped, so 10:05:10 with peak 9 and 10:05:42 with peak 7
            // both become 10:05:00 and yield one item with value 9. No ordering is applied, so
            // list order follows the order in which rows came back.
            return queryResult.Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.Count })
                 .GroupBy(x => x.Minute)
                 .Select(sessionCountGroup => new TrendItem()
                 {
                     Date = sessionCountGroup.Key,
                     Value = sessionCountGroup.Max(sc => sc.Count)
                 }).ToList();
        }

        public List<TrendItem> GetSessionConcurrentCountInMinutesFromHourlySummaries(TrendArgument argument)
        {
            // The rows come from the hourly table, but the same minute truncation is applied, so
            // each hourly timestamp forms its own group unless several rows share a minute. Unlike
            // the minutely variant, no trace message is written.
            var queryResult = (from summary in this.dbContext.HourlySessionConcurrencySummaries
                               where summary.SummaryDate > argument.DateFrom &&
                                       summary.SummaryDate <= argument.DateTo &&
                                       summary.DeliveryType == argument.DesktopType.ToString()
                               select new
                               {
                                   Minute = summary.SummaryDate,
                                   Count = summary.PeakConcurrentSessions
                               }
            ).ToList();

            return queryResult.Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.Count })
                 .GroupBy(x => x.Minute)
                 .Select(sessionCountGroup => new TrendItem()
                 {
                     Date = sessionCountGroup.Key,
                     Value = sessionCountGroup.Max(sc => sc.Count)
                 }).ToList();
        }

        /// <summary>
        /// Gets concurrent application instance count grouped by minutes.
        /// </summary>
        /// <param name="argument">query argument</param>
        /// <returns>List of count grouped by minutes</returns>
        public List<TrendItem> GetApplicationInstanceConcurrentCountInMinutes(TrendArgument argument)
        {
            // There is no DeliveryType filter here, so rows of every delivery type within the
            // window are grouped together and the per-minute value is the maximum across them.
            var queryResult = (from summary in this.dbContext.MinutelyApplicationInstanceConcurrencySummaries
                               where summary.SummaryDate > argument.DateFrom &&
                                       summary.SummaryDate <= argument.DateTo
                               select new
                               {
                                   Minute = summary.SummaryDate,
                                   Count = summary.PeakConcurrentInstances
                               }
            ).ToList();

            return queryResult.Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.Count })
                 .GroupBy(x => x.Minute)
                 .Select(appInstanceCountGroup => new TrendItem()
                 {
                     Date = appInstanceCountGroup.Key,
                     Value = appInstanceCountGroup.Max(sc => sc.Count)
                 }).ToList();
        }

        /// <summary>
        /// Gets peak concurrent application instances grouped by minutes.
        /// </summary>
        /// <param name="argument">query argument</param>
        /// <returns>List of peaks grouped by minutes</returns>
        public List<TrendItem> GetApplicationInstanceConcurrentPeaksInMinutes(TrendArgument argument)
        {
            // This reads the same table as GetApplicationInstanceConcurrentCountInMinutes but
            // takes PeakConcurrentApplicationInstances instead of PeakConcurrentInstances; the
            // grouping and max rules are identical.
            var queryResult = (from summary in this.dbContext.MinutelyApplicationInstanceConcurrencySummaries
                               where summary.SummaryDate > argument.DateFrom &&
                                       summary.SummaryDate <= argument.DateTo
                               select new
                               {
                                   Minute = summary.SummaryDate,
                                   PeakConcurrentApplicationInstances = summary.PeakConcurrentApplicationInstances
                               }
            ).ToList();

            return queryResult.Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.PeakConcurrentApplicationInstances })
                 .GroupBy(x => x.Minute)
                 .Select(appInstancePeaksGroup => new TrendItem()
                 {
                     Date = appInstancePeaksGroup.Key,
                     Value = appInstancePeaksGroup.Max(sc => sc.PeakConcurrentApplicationInstances)
                 }).ToList();
        }

        #endregion

        #region sustained
        /// <summary>
        /// Returns the Number of sustained sessions for every minute
        /// </summary>
        /// <param name="argument">DateFrom DateTo of the time period, and desktopType( applied or desktop)</param>
        /// <returns>The Number of sustained sessions and the time ,each for every minute</returns>
        public List<TrendItem> GetSustainedConnectionsTrend(TrendArgument argument)
        {
            // The keys of the known failure reason types decide whether a row with no positive
            // duration still counts as 1.
            var failureCodes = ConnectionFailureReasonTypes.Types.Keys.ToList();
            var queryResult = (from summary in this.dbContext.MinutelySuccessfulConnectionDurations
                               where summary.SummaryMinute > argument.DateFrom &&
                                summary.SummaryMinute <= argument.DateTo &&
                                summary.DeliveryType == argument.DesktopType.ToString()
                               orderby summary.SummaryMinute
                               select new TrendItem
                               {
                                   // A positive DurationSecs is used as is. Otherwise the value is
                                   // 1 when FailureCode is one of the known keys, and 0 when it is
                                   // null or unknown. For example, DurationSecs 0 with a known
                                   // failure code gives 1, and a null DurationSecs with a null
                                   // code gives 0.
                                   Date = summary.SummaryMinute,
                                   Value = (summary.DurationSecs != null && summary.DurationSecs > 0) ? summary.DurationSecs : (summary.FailureCode == null || !failureCodes.Contains(summary.FailureCode)) ? 0 : 1
                               }).ToList();
            // PeakConcurrentInstanceCount carries the Value computed above; the date is cut to the
            // whole minute.
            var durationArray = queryResult.Select(x => new { date = new DateTime(x.Date.Year, x.Date.Month, x.Date.Day, x.Date.Hour, x.Date.Minute, 0), PeakConcurrentInstanceCount = x.Value }).ToList();

            // Because the query is ordered by SummaryMinute and grouping keeps first-seen key
            // order, the result is ascending by minute. Taking the max means a minute holding a
            // 120-second row and a failure row of 1 reports 120.
            return (from t in durationArray
                    group t by t.date into sessionCountGroup
                    select new TrendItem()
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.Max(sc => sc.PeakConcurrentInstanceCount)
                    }).ToList();
        }
        #endregion

        #region Data Transfer


        /// <summary>
        /// Returns the summary for the first matching desktop group, or null when no rows pass the
        /// filters. When several groups match, the rest are computed and discarded.
        /// </summary>
        public SessionSummary GetPeakDataTransferSummary(Argument argument)
        {
            // The window opens after DateFrom and includes DateTo. A row is kept only if IsCurrent
            // is set and its Id is the highest Id among rows sharing its minute, session and
            // failure code. That subquery ignores IsCurrent, so if the highest-Id row is not
            // current, that key contributes nothing.
            var dateFromMinute = argument.TrendArgument.DateFrom;
            // Published content matches groups whose DesktopsFlags has the 2 bit clear. Desktop
            // matches groups with that bit set, excluding private Remote PC groups. The kind
            // filter then requires private non-Remote PC groups for Private, shared groups for
            // Shared, and any group with IsRemotePC for RemotePC.
            var dateTo = argument.TrendArgument.DateTo;
            
            // Consider only distinct session level records for a desktop group in a minute.
            var query = (from summary in this.dbContext.MinutelyCollatedHdxConnectionStatistics
                        where summary.SummaryMinute > dateFromMinute && summary.SummaryMinute <= dateTo
                        let maxConnectionStatisticsId = this.dbContext.MinutelyCollatedHdxConnectionStatistics.Where(x => x.SummaryMinute == summary.SummaryMinute &&
                                                                                                                          x.SessionId == summary.SessionId &&
                                                                                                                          x.FailureCode == summary.FailureCode)
                                                                                                               .Select(x => x.Id)
                                                                                                               .DefaultIfEmpty()
                                                                                                               .Max()
                        join dg in this.dbContext.DesktopGroups on summary.DesktopGroupId equals dg.Id
                        let userDes = from userName in this.dbContext.UserNames
                                      join desktopClientProperty in this.dbContext.DesktopClientProperties on userName.Id equals desktopClientProperty.DesktopUserId
                                      where summary.SummaryMinute == desktopClientProperty.StartDate && summary.DesktopGroupId == desktopClientProperty.DesktopGroupId
                                      select userName.Id
                        where summary.IsCurrent && (summary.Id == maxConnectionStatisticsId)
                        where summary.SummaryMinute > dateFromMinute && summary.SummaryMinute <= dateTo
                        where ((argument.DesktopTypes.Count == ((int)DesktopType.PublishedContent | (int)DesktopType.Desktop) && (dg.DesktopsFlags & 2) > 0 && (dg.DesktopKind == (int)DesktopKind.Private && dg.IsRemotePC) == false)
                              || (argument.DesktopTypes.Contains(DesktopType.PublishedContent) && (dg.DesktopsFlags & 2) == 0)
                              || (argument.DesktopTypes.Contains(DesktopType.Desktop) && (dg.DesktopsFlags & 2) > 0 && (dg.DesktopKind == (int)DesktopKind.Private && dg.IsRemotePC) == false))
                              && ((argument.DesktopKind == DesktopKindType.Private && dg.DesktopKind == (int)DesktopKind.Private && dg.IsRemotePC == false)
                                  || (argument.DesktopKind == DesktopKindType.Shared && dg.DesktopKind == (int)DesktopKind.Shared)
                                  || (argument.DesktopKind == DesktopKindType.RemotePC && dg.IsRemotePC))
                        select new
                        {
                            // UserId is the first user linked through DesktopClientProperties
                            // whose StartDate equals this minute and whose desktop group matches;
                            // with no match it falls back to 0. totalsessiontime counts seconds
                            // from session start to whichever is earlier, the minute or the
                            // session end.
                            time = summary.SummaryMinute,
                            sess = new
                            {
                                start = summary.SessionStartTime,
                                end = summary.SessionEndTime,
                                DesktopGroupId = dg.Id,
                                UserId = (long)userDes.FirstOrDefault(),
                                totalsessiontime = DbFunctions.DiffSeconds(summary.SessionStartTime, summary.SummaryMinute < summary.SessionEndTime ? summary.SummaryMinute : summary.SessionEndTime),
                                DesktopGroup = new DesktopGroupDataTransfer
                                {
                                    Id = dg.Id,
                                    DataCollectionEnabled = dg.DataCollectionEnabled,
                                    MetadataCollectionEnabled = dg.MetadataCollectionEnabled,
                                    Name = dg.Name,
                                    DeliveryType = (int)argument.TrendArgument.DesktopType
                                }
                            }
                        }).ToList();

            // Rows are grouped per minute and desktop group, and users are counted distinctly.
            // Three rows for group 4 at 10:05 with UserIds 11, 11 and 0 give a UserCount of 2;
            // rows without a matched user all share id 0 and count once.
            var sessions = from a in query
                           group a.sess by new
                           {
                               Time = a.time,
                               DesktopGroupId = a.sess.DesktopGroup.Id,
                               DesktopGroupName = a.sess.DesktopGroup.Name
                           } into timeGroup
                           select new
                           {
                               timeGroup.Key.Time,
                               DesktopGroup = new DesktopGroupDataTransfer { Id = timeGroup.Key.DesktopGroupId, Name = timeGroup.Key.DesktopGroupName },
                               UserCount = timeGroup.Select(x => x.UserId).Distinct().Count()
                           };

            // Only minutes that produced at least one row are included, so empty minutes do not
            // lower the average. Per-minute counts 2, 4 and 3 give an average of 3 and a peak of
            // 4. The returned DesktopGroup carries only the Id, not the name.
            var summaries = sessions.GroupBy(x => new { x.DesktopGroup.Id })
                                       .Select(countGroup => new SessionSummary
                                       {
                                           AverageUserCount = countGroup.Average(c => c.UserCount),
                                           PeakUserCount = countGroup.Max(c => c.UserCount),
                                           DesktopGroup = new DesktopGroupDataTransfer { Id = countGroup.Key.Id }
                                       })
                                       .ToList();
            // Groups appear in the order their first row came back from the query, which is not
            // sorted, so which group is first depends on that order.
            return summaries.FirstOrDefault();
        }
        #endregion

        #endregion
    }
}
