using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Repository.DataModel;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The read model that the minutely, period and filtered trend queries of this repository read: one MonitorContext over
    /// this repository's database, which they name MonitorContext, ObjectContext and dbContext.
    /// </summary>
    public partial class SessionRepository
    {
        private MonitorContext _monitorContext;

        /// <summary>
        /// The read model of this repository's site, opened on first use and disposed with the repository.
        /// </summary>
        protected MonitorContext MonitorContext
        {
            get
            {
                return _monitorContext ?? (_monitorContext = DataModel.MonitorContext.MonitorContextCreator(DatabaseContext.VirtualSiteContext));
            }
        }

        protected MonitorContext ObjectContext
        {
            get { return MonitorContext; }
        }

        protected MonitorContext dbContext
        {
            get { return MonitorContext; }
        }

        /// <summary>
        /// The days from the start's day up to the end, midnight each.
        /// </summary>
        private static IEnumerable<DateTime> GetEachDay(DateTime startDate, DateTime endDate)
        {
            for (var day = startDate.Date; day <= endDate; day = day.AddDays(1))
            {
                yield return day;
            }
        }

        /// <summary>
        /// The logon breakdowns of the desktop groups (all when none is given) that end in (from, to], per day or per
        /// minute.
        /// </summary>
        private IQueryable<LogOnDurationDetailsBreakdown> GetLogOnBreakDownDetails(DateTime from, DateTime to, bool useDayTimeFilter, Guid[] desktopGroups)
        {
            var granularity = useDayTimeFilter ? Granularity.GRANULARITY_DAY : Granularity.GRANULARITY_MINUTE;
            return MonitorContext.LogOnDurationDetails
                .Where(d => d.Minute > from && d.Minute <= to && d.Granularity == granularity)
                .Where(d => desktopGroups.Length == 0 || desktopGroups.Contains(d.DesktopGroupId))
                .Select(d => new LogOnDurationDetailsBreakdown
                {
                    Minute = d.Minute,
                    Brokering = d.Brokering,
                    VmStart = d.VmStart,
                    Hdx = d.Hdx,
                    Authentication = d.Authentication,
                    Gpo = d.Gpo,
                    LogonScripts = d.LogonScripts,
                    ProfileLoad = d.ProfileLoad,
                    Interactive = d.Interactive,
                    Duration = d.Duration,
                    LogOns = d.LogOns,
                    LogOnCount = d.LogOnCount
                });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _monitorContext != null)
            {
                _monitorContext.Dispose();
                _monitorContext = null;
            }

            base.Dispose(disposing);
        }
    }
}
