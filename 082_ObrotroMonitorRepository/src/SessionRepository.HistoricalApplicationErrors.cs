/*
 * Builds one page of sorted application error records within a date range, limited to what the
 * delegated admin may see, and optionally narrowed to a published application, process names and
 * desktop groups. Filters are added to a single query, then sorting and paging, and each error
 * becomes a detail row. The published application name comes from the filtered application or from
 * a lookup for each row.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Start and end dates are validated first. Offset and limit go to Skip and Take unchecked.
        /// Results are loaded into a list and wrapped as IQueryable, so later composition runs in
        /// memory.
        /// </summary>
        public IQueryable<ApplicationErrorDetails> GetHistoricalApplicationErrors(Guid? publishedAppIdFilters, Collection<Guid> desktopGroupFilters, Collection<string> processNameFilters, DateTime startDate, DateTime? endDate, Int32 offset, Int32 limit, ApplicationErrorSortBy sortField, SortOrderType sortOrder, Boolean includeUserDetails)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            IQueryable<ApplicationErrorDetails> historicalApplicationErrorsData = null;
            // An empty Guid is treated as no filter, the same as null.
            bool filterOnPublishedAppById = publishedAppIdFilters.HasValue && Guid.Empty != publishedAppIdFilters;
            bool filterOnDesktopGroup = desktopGroupFilters != null && desktopGroupFilters.Any();
            bool filterOnProcessName = processNameFilters != null && processNameFilters.Any();
            // Builds a dynamic LINQ ordering string: Timestamp maps to "ErrorReportedDate", and
            // other fields use their enum name, which must match an ApplicationError property. The
            // name of sortOrder is appended as the direction.
            var sortByWithDirection = $"{(sortField == ApplicationErrorSortBy.Timestamp ? "ErrorReportedDate" : sortField == ApplicationErrorSortBy.Id ? "Id" : sortField.ToString())} {sortOrder}";

            // Both date bounds are inclusive, and a null endDate leaves the range open-ended.
            IQueryable<ApplicationError> applicationErrors = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.ApplicationErrors).Where(appError => appError.ErrorReportedDate >= startDate && (endDate == null || appError.ErrorReportedDate <= endDate));
            string filteredApplication = string.Empty;
            if (filterOnPublishedAppById)
            {
                var filteredApplications = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Applications).Where(app => app.Id == publishedAppIdFilters.Value);
                // A separate query reads the name, which is empty if no visible application has
                // that Id.
                filteredApplication = filteredApplications.FirstOrDefault()?.Name ?? string.Empty;
                // An error matches only if its faulting path equals the application's path and the
                // application is published to the desktop group of the error's machine.
                applicationErrors = applicationErrors.Where(appError => filteredApplications.Select(a => a.Path).Contains(appError.FaultingApplicationPath)).Where(
                                            f => f.Machine.DesktopGroup.Applications.Select(a => a.Id).Contains(publishedAppIdFilters.Value));
            }
            if (filterOnProcessName)
            {
                applicationErrors = applicationErrors.Where(appError => processNameFilters.Contains(appError.ProcessName));
            }

            if (filterOnDesktopGroup)
            {
                applicationErrors = applicationErrors.Where(appError => desktopGroupFilters.Contains(appError.Machine.DesktopGroup.Id));
            }

            // Ordering comes before Skip and Take so that pages are consistent, and the lambda
            // forms send offset and limit as query parameters.
            applicationErrors = applicationErrors
                .OrderBy(sortByWithDirection)
                .Skip(() => offset)
                .Take(() => limit);

            if (filterOnPublishedAppById)
            {
                historicalApplicationErrorsData = applicationErrors.Select(appError => new ApplicationErrorDetails
                {
                    Id = appError.Id,
                    Timestamp = appError.ErrorReportedDate,
                    PublishedApplicationName = filteredApplication,
                    ProcessName = appError.ProcessName,
                    Version = appError.Version,
                    Description = appError.Description,
                    MachineName = appError.Machine.Name
                });
            }
            else
            {
                // Looks up applications that have the error's path and are published to its
                // machine's desktop group. Grouping by path gives the name when exactly one
                // matches, an empty string when several match, and null when none match.
                historicalApplicationErrorsData = applicationErrors.Select(appError => new ApplicationErrorDetails
                {
                    Id = appError.Id,
                    Timestamp = appError.ErrorReportedDate,
                    PublishedApplicationName = this.DatabaseContext.Applications.Where(app => app.Path == appError.FaultingApplicationPath).Where(app => app.DesktopGroups.Contains(appError.Machine.DesktopGroup)).GroupBy(app => app.Path, app => app.Name).Select(appGroup => appGroup.Count() == 1 ? appGroup.FirstOrDefault() : string.Empty).FirstOrDefault(),
                    ProcessName = appError.ProcessName,
                    Version = appError.Version,
                    Description = appError.Description,
                    MachineName = appError.Machine.Name
                });
            }
            // ToList runs the database query here.
            return historicalApplicationErrorsData.ToList().AsQueryable();
        }

    }
}
