using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Repository.LongLivedDataContext;
using LogOnDurationDetailsBreakdown = Obrotro.Monitor.Repository.SessionRepository.LogOnDurationDetailsBreakdown;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// The data that the filter, period and summary-level trend queries of this repository read: the long-lived data context
    /// over this repository's database, and the rows of a period that the dashboard queries group.
    /// </summary>
    public partial class SessionRepository
    {
        private LongLivedDataContext _longLivedDataContext;

        /// <summary>
        /// The long-lived data of this repository's site, opened on first use and disposed with the repository.
        /// </summary>
        protected LongLivedDataContext LongLivedDataContext
        {
            get
            {
                return _longLivedDataContext ?? (_longLivedDataContext = V2.LongLivedDataContext.LongLivedDataContextCreator(DatabaseContext.VirtualSiteContext));
            }
        }

        /// <summary>
        /// The database that the desktop groups are looked up in: this repository's own.
        /// </summary>
        protected DatabaseContext DynamicDataLookupsDatabase
        {
            get { return DatabaseContext; }
        }

        /// <summary>
        /// A long-lived data context of its own, which the caller disposes.
        /// </summary>
        protected LongLivedDataContext CreateSession()
        {
            return V2.LongLivedDataContext.LongLivedDataContextCreator(DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// The starts of the intervals of the filter's period, interval minutes apart.
        /// </summary>
        private static IEnumerable<DateTime> GetIntervals(Filter filter, int interval)
        {
            for (var time = filter.From; time < filter.To; time = time.AddMinutes(interval))
            {
                yield return time;
            }
        }

        private IQueryable<MinuteSessionCount> SessionCounts(DateTime from, DateTime to)
        {
            return LongLivedDataContext.MinuteSessionCounts.Where(c => c.Minute >= from && c.Minute < to);
        }

        private IQueryable<UniqueUserCount> UniqueUserCounts(DateTime from, DateTime to)
        {
            return LongLivedDataContext.UniqueUserCounts.Where(c => c.Minute >= from && c.Minute < to);
        }

        private IQueryable<MinuteLogOnData> SessionData(DateTime from, DateTime to)
        {
            return LongLivedDataContext.MinuteLogOnData.Where(d => d.Minute >= from && d.Minute < to);
        }

        /// <summary>
        /// The average duration of each logon step per minute of the desktop groups' logons.
        /// </summary>
        private IEnumerable<LogOnDurationDetailsBreakdown> GroupedLogOnDurationTrend(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            return SessionData(from, to)
                .Where(d => desktopGroupIds.Contains(d.DesktopGroup.Id))
                .ToList()
                .GroupBy(d => d.Minute)
                .Select(g => new LogOnDurationDetailsBreakdown
                {
                    Time = g.Key,
                    Brokering = g.Average(d => d.Brokering),
                    VmStart = g.Average(d => d.VmStart),
                    Hdx = g.Average(d => d.Hdx),
                    Authentication = g.Average(d => d.Authentication),
                    Gpo = g.Average(d => d.Gpo),
                    LogonScripts = g.Average(d => d.LogonScripts),
                    ProfileLoad = g.Average(d => d.ProfileLoad),
                    Interactive = g.Average(d => d.Interactive)
                });
        }

        private IEnumerable<LogOnDataSummary> OneHourDataSummary(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            return LogOnDataSummaries(from, to, desktopGroupIds, Granularity.GRANULARITY_HOUR);
        }

        private IEnumerable<LogOnDataSummary> SessionSummary(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            return LogOnDataSummaries(from, to, desktopGroupIds, Granularity.GRANULARITY_DAY);
        }

        private IEnumerable<LogOnDataSummary> LogOnDataSummaries(DateTime from, DateTime to, List<Guid> desktopGroupIds, int granularity)
        {
            return LongLivedDataContext.LogOnDataSummaries
                .Where(s => s.Granularity == granularity && s.SummaryDate >= from && s.SummaryDate <= to && desktopGroupIds.Contains(s.DesktopGroup.Id))
                .ToList();
        }

        private IQueryable<DesktopGroupConnectionFailureCount> ConnectionFailureCount(DateTime from, DateTime to)
        {
            return LongLivedDataContext.ConnectionFailureCounts.Where(c => c.SummaryDate >= from && c.SummaryDate < to);
        }

        private IQueryable<ConnectionFailureDetail> ConnectionFailureDetails(DateTime from, DateTime to)
        {
            return LongLivedDataContext.ConnectionFailureDetails.Where(f => f.StartDate >= from && f.StartDate < to);
        }

        private IQueryable<ConnectionFailureDetail> ConnectionFailureDetails(DateTime from, DateTime to, List<Guid> desktopGroupIds)
        {
            return ConnectionFailureDetails(from, to).Where(f => f.DesktopGroup != null && desktopGroupIds.Contains(f.DesktopGroup.Value));
        }

        /// <summary>
        /// The average duration of the logon steps 1 to 8 (brokering, VM start, HDX, authentication, GPO, logon scripts,
        /// profile load, interactive) from their summed durations; a step whose sum is negative (a summary without the
        /// step) or that has no logons has none.
        /// </summary>
        private IEnumerable<LogOnStepItem> GetLogonDurationBreakdown(double brokering, double vmStart, double hdx, double authentication, double gpo, double logOnScripts, double profileLoad, double interactive, int logOnCount)
        {
            return new[] { brokering, vmStart, hdx, authentication, gpo, logOnScripts, profileLoad, interactive }
                .Select((sum, index) => new LogOnStepItem
                {
                    LogOnStep = index + 1,
                    Duration = logOnCount > 0 && sum >= 0 ? sum / logOnCount : null
                })
                .ToList();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _longLivedDataContext != null)
            {
                _longLivedDataContext.Dispose();
                _longLivedDataContext = null;
            }

            base.Dispose(disposing);
        }
    }
}
