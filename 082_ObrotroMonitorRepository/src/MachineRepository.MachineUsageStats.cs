/*
 * Computes machine counts per delivery group over a date range, as part of the MachineRepository
 * partial class. It validates the range, gets a granularity and query bounds from TrendHelper, and
 * then filters MachineSummaries. The filters are the delegated admin's scope, an optional desktop
 * group, the date window, the granularity and the session-support type. Matching rows are grouped
 * by DesktopGroupId and summed into total and powered-off counts, and the query is run once before
 * the result is returned.
 */
#region

using System;
using System.Data;
using System.Linq;

using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;

#endregion

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    ///     Repository for grouping methods/queries on Machine summaries
    /// </summary>
    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Get the machine breakdown stats for the Daas Overview
        /// </summary>
        /// <param name="startDate">
        /// The start Date.
        /// </param>
        /// <param name="endDate">
        /// The end date.
        /// </param>        
        /// <param name="desktopGroupId">
        /// The desktop group id.
        /// </param>
        /// <param name="isMultisession">
        /// is multisession 
        /// </param>
        /// <returns>
        /// A list of statistics on total and powered off machine counts per delivery group
        /// </returns>
        public IQueryable<MachineUsageStats> GetMachineUsageStats(
            DateTime startDate,
            DateTime? endDate,
            Guid? desktopGroupId,
            bool isMultisession)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetMachineUsageStats method");

            // Validation runs before any date arithmetic, so the calls below receive only dates
            // that have already passed this check.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // A missing end date falls back to the current UTC time, but only for choosing the
            // granularity. The query end below is still built from the nullable endDate.
            var actualEndDate = endDate.HasValue ? endDate.Value : DateTime.UtcNow;

            int granularity = TrendHelper.GetGranularity(startDate, actualEndDate);

            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, granularity);

            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, granularity);

            IQueryable<MachineSummary> machineSummaries;
            // Guid.Empty is treated the same as no value, so it does not narrow the results to any
            // desktop group.
            bool isDesktopGroupId = desktopGroupId.HasValue && Guid.Empty != desktopGroupId;
            // With day granularity, only summaries stamped at hour 0 match. Otherwise the AllDay
            // value switches off the hour check in the filter below.
            int hourToQuery = granularity == Granularity.GRANULARITY_DAY ? 0 : (int)ETrendDetails.AllDay;
            SessionSupportCode typeOfDesktopGroupToQuery;

            if (isMultisession)
            {
                typeOfDesktopGroupToQuery = SessionSupportCode.MultipleConcurrent;
            }
            else
            {
                typeOfDesktopGroupToQuery = SessionSupportCode.SingleSession;
            }
            // The delegated-admin scope is applied first, so the desktop group filter can only
            // narrow rows that the user is already allowed to see.
            machineSummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.MachineSummaries);
            if (isDesktopGroupId)
            {
                machineSummaries = machineSummaries.Where(mac => mac.DesktopGroupId == desktopGroupId.Value);
            }

            var timeQuery = machineSummaries
                .Where(machineSummary =>
                        machineSummary.SummaryDate < queryEndDate &&
                        machineSummary.SummaryDate >= queryStartDate &&
                        machineSummary.Granularity == granularity &&
                        machineSummary.DesktopGroup.SessionSupport == (int)typeOfDesktopGroupToQuery && 
                        (machineSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay))
                     .GroupBy(machineSummary => machineSummary.DesktopGroupId)
                     .Select(summary => new MachineUsageStats
                     {
                         DeliveryGroupId = summary.Key,
                         TotalMachinesCount = summary.Sum(y => y.MachinesCount),
                         MachinesOffCount = summary.Sum(y => y.MachinesCount - y.PoweredOnMachinesCount)
                     })
                     .ToList();

            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetMachineUsageStats method");

            // ToList has already run the query, so this queryable wraps the in-memory results.
            return timeQuery.AsQueryable();
        }
    }
}
