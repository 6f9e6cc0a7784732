/*
 * Counts application faults reported within a date range, limited to what the delegated admin user
 * may see, and optionally narrowed by one published application, a set of process names and a set
 * of desktop groups. Each applied filter adds another Where to the same result, so a fault is
 * counted only if it passes all of them, and the final Count evaluates them together.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public long GetHistoricalApplicationFaultsCount(
            Guid? publishedAppIdFilters,
            Collection<Guid> desktopGroupFilters,
            Collection<string> processNameFilters,
            DateTime startDate,
            DateTime? endDate)
        {
            // check the dates
            VShared.ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // check other filters
            var applicationGuidFilterApplied = publishedAppIdFilters != null && publishedAppIdFilters != Guid.Empty;
            // An empty collection counts as no filter, so it matches all faults rather than none.
            var desktopGroupFilterApplied = desktopGroupFilters != null && desktopGroupFilters.Any();
            var processNameFilterApplied = processNameFilters != null && processNameFilters.Any();

            // The end date is inclusive, and a null end date leaves the range open, counting every
            // fault from the start date on.
            var result = Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationFaults)
                .Where(
                    appFault =>
                    appFault.FaultReportedDate >= startDate && (endDate == null || appFault.FaultReportedDate <= endDate));

            if (applicationGuidFilterApplied)
            {
                var filteredApplications =
                    Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications)
                        .Where(app => app.Id == publishedAppIdFilters.Value);
                // A fault matches only if its path equals the published application's path and its
                // machine's desktop group lists that application.
                result = result.Where(f => filteredApplications.Select(a => a.Path).Contains(f.FaultingApplicationPath))
                    .Where(f => f.Machine.DesktopGroup.Applications.Select(a => a.Id).Contains(publishedAppIdFilters.Value));
            }

            if (processNameFilterApplied)
            {
                result = result.Where(appFault => processNameFilters.Contains(appFault.ProcessName));
            }


            if (desktopGroupFilterApplied)
            {
                result = result.Where(appFault => desktopGroupFilters.Contains(appFault.Machine.DesktopGroup.Id));
            }

            return result.Select(appFaults => appFaults.Id).Count();
        }
    }
}
