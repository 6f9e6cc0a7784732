/*
 * Counts the distinct machines that have resource utilization data in a date window, seen through
 * the desktop groups the delegated admin user is allowed to view. It validates the inputs and
 * widens the window to interval boundaries using TrendHelper. It then picks either raw collected
 * rows or pre-aggregated summary rows, depending on the granularity derived from the interval
 * length. Optional machine SID, desktop group or session-support filters narrow the query, and the
 * count is taken last over machine ids.
 */
namespace Obrotro.Monitor.Repository
{
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.Repository.VShared;
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Entity.SqlServer;
    using System.Linq;

    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// It gives count to all the records aggregating them based on machineId for day then machineId, desktopGroupId for remaining timespan
        /// </summary>
        /// <returns>Total record count that satisfy above filters</returns>
        public int GetRecordsCountForResourceUtilizationByMachine(
            DateTime startDate,
            DateTime? endDate,
            int intervalLength,
            Collection<int> sessionSupport,
            Collection<Guid> desktopGroups,
            Collection<string> machineSids)
        {
            // When resource monitor data is disabled, the method returns 0 before any validation
            // or database query runs.
            if (!_isResourceMonitorDataEnabled)
            {
                return 0;
            }

            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);

            // The window is half-open: rows are kept from queryStartDate inclusive up to
            // queryEndDate exclusive, as the later comparisons show.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularityForResourceUtilization(intervalLength);

            // Common machine level summary calculations
            IQueryable<ResourceUtilizationQueryData> query;
            // Minute granularity reads the raw per-collection rows of each desktop group and
            // filters them by CollectedDate. Every other granularity reads the summary table and
            // also matches its Granularity column, so summary rows stored at other levels are not
            // counted.
            if (granularity == Granularity.GRANULARITY_MINUTE)
            {
                var userAccessibleDesktopGroups = DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.DesktopGroups);
                query = userAccessibleDesktopGroups
                    .SelectMany(dg => dg.ResourceUtilization, (dg, summary) => new { dg, summary })
                    .Where(h => h.summary.CollectedDate >= queryStartDate && h.summary.CollectedDate < queryEndDate)
                    .Select(
                        h => new ResourceUtilizationQueryData
                        {
                            MachineId = h.summary.MachineId,
                            DesktopGroupId = h.summary.DesktopGroupId,
                            SessionSupport = h.dg.SessionSupport,
                            MachineSid = null
                        });
            }
            else
            {
                var userAccessibleDesktopGroups = DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.DesktopGroups);
                query = userAccessibleDesktopGroups
                    .Join(
                        this.DatabaseContext.ResourceUtilizationSummary,
                        dg => dg.Id,
                        summary => summary.DesktopGroupId,
                        (dg, summary) => new { dg, summary })
                    .Where(h => h.summary.SummaryDate >= queryStartDate && h.summary.SummaryDate < queryEndDate && h.summary.Granularity == granularity)
                    .Select(
                        h => new ResourceUtilizationQueryData
                        {
                            MachineId = h.summary.MachineId,
                            DesktopGroupId = h.summary.DesktopGroupId,
                            SessionSupport = h.dg.SessionSupport,
                            MachineSid = null
                        });
            }

            // Machine filters, apply filter on machine table.
            if (machineSids.Any())
            {
                // With SIDs given, the join to Machines supplies each record's Sid for the SID
                // filter. Being an inner join, it also drops records whose MachineId has no
                // machine row. In this branch sessionSupport is not applied.
                query = query.Join(
                        this.DatabaseContext.Machines,
                        summary => summary.MachineId,
                        machine => machine.Id,
                        (summary, machine) => new ResourceUtilizationQueryData
                        {
                            MachineId = summary.MachineId,
                            DesktopGroupId = summary.DesktopGroupId,
                            SessionSupport = summary.SessionSupport,
                            MachineSid = machine.Sid
                        })
                        .Where(record => machineSids.Contains(record.MachineSid));

                if (desktopGroups.Any())
                {
                    // Records with no desktop group id are excluded whenever a desktop group
                    // filter is given.
                    query = query.Where(record => record.DesktopGroupId.HasValue ? desktopGroups.Contains(record.DesktopGroupId.Value) : false);
                }
            }
            else if (!desktopGroups.Any())
            {
                // With neither SIDs nor desktop groups given, session support is the only filter.
                // An empty sessionSupport collection therefore matches nothing and the count is 0.
                query = query.Where(record => record.DesktopGroupId != null && sessionSupport.Contains(record.SessionSupport));
            }
            else if (desktopGroups.Any())
            {
                // With desktop groups given and no SIDs, sessionSupport is not applied. The cast
                // is only reached for records whose DesktopGroupId is non-null.
                query = query.Where(record => record.DesktopGroupId != null && desktopGroups.Contains((Guid)record.DesktopGroupId));
            }
            else
            {
                return 0;
            }

            // Distinct makes each machine count once, whatever number of dates or groups it
            // appears under. For example, machine A with three matching rows and machine B with
            // one matching row give 2.
            return query.Select(summary => summary.MachineId).Distinct().Count();
        }
    }
}
