/*
 * Counts and trends connection failures and builds a per-session logon breakdown from the database
 * context, with each query first narrowed by DelegatedAdminHelper.Filter for the current delegated
 * admin user. The failure count reads summary rows directly and sums them, while the trend method
 * works on already-loaded summary and category pairs, buckets them in memory and hands them to
 * TrendHelper to be laid onto a timeline. The logon breakdown checks that the session is visible
 * before it averages per-step durations over that session's connections.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.VShared;

namespace Obrotro.Monitor.Repository
{
    using Obrotro.Monitor.Repository.Helpers;
    using Session = Model.Session;
    using ProtocolType = Obrotro.Monitor.Model.Enums.FailureCategory;
    using LogOnSteps = Obrotro.Monitor.Model.Enums.LogOnStep;

    /// <summary>
    /// This class performs all the db operations related to Session Drilldown
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Sums Hdx failure counts whose joined connection failure category matches failureCode;
        /// passing ConnectionFailureType.Undefined counts every category except Undefined itself.
        /// An empty match yields 0 through DefaultIfEmpty.
        /// </summary>
        private int GetConnectionFailureCountByType(DateTime startDate, DateTime? endDate, ConnectionFailureType failureCode)
        {

            // Granularity, end date and hour all come from TrendHelper, so the filters below read
            // the same summary rows that the trend code produces.
            var queryGranularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, queryGranularity);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate);
            return
               DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
               .Join(this.DatabaseContext.ConnectionFailureCategories, connectionFailure => connectionFailure.FailureCode, connectionCateogry => connectionCateogry.ConnectionFailureEnumValue,
                     (connectionFailure, connectionCateogry) => new { connectionFailure, connectionCateogry })
               .Where(h => h.connectionFailure.FailureCategory == (int)ProtocolType.Hdx)
               .Where(h => h.connectionFailure.Granularity == queryGranularity)
               .Where(h => h.connectionFailure.SummaryDate.Hour == hourToQuery || queryGranularity < Granularity.GRANULARITY_DAY)
               .Where(h => h.connectionFailure.SummaryDate >= startDate &&
                           h.connectionFailure.SummaryDate < queryEndDate)
               .Where(h => h.connectionCateogry.Category != (int)ConnectionFailureType.Undefined)
               .Where(h => h.connectionCateogry.Category == (int)failureCode || (int)failureCode == (int)ConnectionFailureType.Undefined)
               .Select(h => 0 + h.connectionFailure.FailureCount)
               .DefaultIfEmpty(0).Sum();
        }

        /// <summary>
        /// Each rawData pair holds a summary row and its category value; rows are kept when that
        /// value equals failureCode, or all rows when failureCode's integer equals
        /// ExcludeValue.NotSet.
        /// </summary>
        private IQueryable<TrendItem> GetConnectionFailureTrendByType(IList<KeyValuePair<FailureLogSummary, int>> rawData,
            DateTime startDate, DateTime? endDate, int intervalLength, ConnectionFailureType failureCode)
        {
            // The offset aligns interval boundaries to startDate rather than to midnight.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            // Each date is moved back by the remainder of its distance from the offset modulo the
            // interval, in ticks. For example, with a 15-minute interval and an offset falling on
            // the hour, 10:37 has a remainder of 7 minutes and lands in the 10:30 bucket, where
            // its failure counts are summed.
            var trendItemsGroupedByInterval = rawData.Where(fCount => fCount.Value == (int)failureCode || (int)failureCode == (int)ExcludeValue.NotSet).GroupBy(fCount => fCount.Key.SummaryDate.AddTicks((((fCount.Key.SummaryDate.Subtract(intervalOffset)).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1)))
                .Select(failureCountGroup => new TrendItem { Date = failureCountGroup.Key, Value = (double?)failureCountGroup.Sum(x => x.Key.FailureCount) });
            // GroupByTimeline places the buckets on the full start-to-end timeline and also
            // receives the task logs for UpdateTrendSummariesTask.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendItemsGroupedByInterval.ToList(), false,
                    DatabaseContext.TaskLogs, DataManagementTask.UpdateTrendSummariesTask, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Queries the log on breakdown information for the given session
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <returns> data containing the log on breakdown segment durations</returns>
        public IQueryable<LogOnBreakdown> GetSessionLogOnBreakdown(Guid sessionKey)
        {
            // Every returned breakdown carries the integer value of
            // LogOnBreakdownType.LogOnBreakdown as its type.
            var lastSession = Convert.ToInt32(LogOnBreakdownType.LogOnBreakdown, System.Globalization.CultureInfo.InvariantCulture);
            var lstLogonSessions = new List<LogOnBreakdown>();
            var session = DelegatedAdminHelper
                .Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                .Where(s => s.SessionKey == sessionKey).FirstOrDefault();
            // When the session is missing or filtered out for this admin, the empty list is
            // returned.
            if (session != null)
            {
                // Reconnects are excluded and the rows are grouped on the single session key, so
                // at most one group forms. Each step is the average over that group, and date-pair
                // steps use DiffMilliseconds, which is null when either date is null.
                var connectionBreakdown =
                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                        .Where(c => c.Session.SessionKey == sessionKey)
                        .Where(c => c.IsReconnect == false)
                        .GroupBy(c => c.Session.SessionKey)
                        .Select(g => new LogOnBreakdown
                        {
                            BreakdownType = lastSession,
                            LogOnDate = g.Max(x => x.LogOnStartDate),
                            LogOnStepItems = new List<LogOnStepItem>
                            {
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.Session, Duration = g.Average(conn => (int?)conn.Session.LogOnDuration) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.Brokering, Duration = g.Average(sd => sd.BrokeringDuration) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.VM, Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate , sd.VMStartEndDate)) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.Hdx, Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate)) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.Authentication, Duration = g.Average(sd => sd.AuthenticationDuration) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.Gpos, Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate)) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.LogOnScript, Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate)) },
                                new LogOnStepItem { LogOnStep = (int)LogOnSteps.ProfileLoad, Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate)) },
                                new LogOnStepItem {  LogOnStep = (int)LogOnSteps.Interactive, Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))},
                            }
                        });
                // If no non-reconnect connection exists, FirstOrDefault gives null and that null
                // is the element added.
                lstLogonSessions.Add(connectionBreakdown.ToList().FirstOrDefault());
            }
            return lstLogonSessions.AsQueryable();
        }
    }
}
