/*
 * Returns one page of application fault records for a date window. Results are limited by
 * delegated-admin scope and by optional application, process name and desktop group filters, then
 * sorted and paged in the database. The method builds an Entity Framework query step by step and
 * maps the sort enum to a column name. Each fault becomes an ApplicationFaultDetails carrying a
 * published application name. The query runs once, and the list is returned as IQueryable, so
 * further LINQ on it runs in memory.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<ApplicationFaultDetails> GetHistoricalApplicationFaults(Guid? publishedAppIdFilters, Collection<Guid> desktopGroupFilters, Collection<string> processNameFilters, 
            DateTime startDate, DateTime? endDate, int offset, int limit, ApplicationFaultSortBy sortField = ApplicationFaultSortBy.Id, SortOrderType sortOrder = SortOrderType.Desc, 
            Boolean includeUserDetails = false)
        {
            // The range is checked before any query is built; a null endDate means no upper bound,
            // as the date filter below shows.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            IQueryable<ApplicationFaultDetails> result = null;

            // An empty Guid disables the application filter just as null does, and null or empty
            // collections disable their filters too.
            bool filterByApplication = publishedAppIdFilters.HasValue && Guid.Empty != publishedAppIdFilters;
            bool filterByDesktopgroup = desktopGroupFilters != null && desktopGroupFilters.Any();
            bool filterByProcessName = processNameFilters != null && processNameFilters.Any();

            string sortIdentifier;
            switch (sortField)
            {
                case ApplicationFaultSortBy.Timestamp:
                    sortIdentifier = "FaultReportedDate";
                    break;
                case ApplicationFaultSortBy.Id:                
                default:
                    sortIdentifier = "Id";
                    break;
            }
            // Builds a Dynamic LINQ ordering string, e.g. Timestamp with Desc gives
            // "FaultReportedDate Desc"; any other sort field falls back to "Id".
            string sortBy = string.Concat(sortIdentifier, " ", sortOrder.ToString());

            var faultsQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationFaults).Where(appFault => appFault.FaultReportedDate >= startDate && (endDate == null || appFault.FaultReportedDate <= endDate));
            string filteredApplication = String.Empty;
            if (filterByApplication)
            {
                // The name is fetched once here and becomes empty when no application is visible
                // under the delegated-admin scope.
                var filteredApplications = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications).Where(app => app.Id == publishedAppIdFilters.Value);
                filteredApplication = filteredApplications.FirstOrDefault()?.Name ?? String.Empty;
                // A fault matches only if its faulting path equals the application's path and its
                // machine's desktop group publishes that application.
                faultsQuery = faultsQuery.Where(f => filteredApplications.Select(a => a.Path).Contains(f.FaultingApplicationPath)) 
                                  .Where(f => f.Machine.DesktopGroup.Applications.Select(a => a.Id).Contains(publishedAppIdFilters.Value));
            }

            if (filterByProcessName)
            {
                faultsQuery = faultsQuery.Where(appFault => processNameFilters.Contains(appFault.ProcessName));
            }
            if (filterByDesktopgroup)
            {
                faultsQuery = faultsQuery.Where(appFault => desktopGroupFilters.Contains(appFault.Machine.DesktopGroup.Id));
            }

            // Ordering comes before Skip and Take so pages are consistent; the lambda overloads
            // make Entity Framework send offset and limit as query parameters.
            faultsQuery = faultsQuery.OrderBy(sortBy).Skip(() => offset).Take(() => limit);
            
            if (filterByApplication)
            {
                result = faultsQuery.Select(fault => new ApplicationFaultDetails()
                {
                    Id = fault.Id,
                    Timestamp = fault.FaultReportedDate,
                    PublishedApplicationName = filteredApplication,
                    ProcessName = fault.ProcessName,
                    Version = fault.Version,
                    Description = fault.Description,
                    MachineName = fault.Machine.Name
                });
            }
            else
            {
                // Without an application filter, the name is resolved per fault from applications
                // with the same path that the machine's desktop group publishes. One match gives
                // its name, several give an empty string, and none gives null.
                result = faultsQuery.Select(appFault => new ApplicationFaultDetails()
                {
                    Id = appFault.Id,
                    Timestamp = appFault.FaultReportedDate,
                    PublishedApplicationName = DatabaseContext.Applications.Where(app => app.Path == appFault.FaultingApplicationPath)
                                         .Where(app => appFault.Machine.DesktopGroup.Applications.Contains(app)).GroupBy(app => app.Path, app => app.Name)
                                         .Select(appGroup => appGroup.Count() == 1 ? appGroup.FirstOrDefault() : string.Empty)
                                         .FirstOrDefault(),
                    ProcessName = appFault.ProcessName,
                    Version = appFault.Version,
                    Description = appFault.Description,
                    MachineName = appFault.Machine.Name
                });
            }

            // ToList runs the query against the database exactly once.
            return result.ToList().AsQueryable();

        }
    }
}
