/*
 * Builds desktop-probe queries on the session repository's database context. It reads one probe's
 * configuration with its endpoints and linked desktops, and it filters probe logs by date range,
 * desktop broker id, endpoint, delegated-admin scope and failed stage. Those filtered logs are
 * then turned into sorted, paged result rows. GetDesktopProbeResultsDetails joins the deferred
 * query from GetDesktopProbeLogs to the desktop table, so nothing reaches the database until its
 * final ToList. Visibility for delegated admins comes from the shared _delegatedAdminUser field.
 */
using System;
using System.Linq;
using System.Data.Entity;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model.Enums;
using System.Linq.Dynamic.Core;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Gets the probe configs.
        /// </summary>
        /// <param name="probeId">Id of probe</param>
        /// <returns>Probe object details</returns>
        public ProbeDesktopConfig GetDesktopProbeConfig(int probeId)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetDesktopProbeConfig");
            // Links between this probe rule and its desktops; like the other queries here, it is
            // deferred until the projection runs.
            var probeRuleDesktopApp = DatabaseContext.ProbeRuleDesktop.Where(rule => rule.RuleId == probeId);
            // Only active desktops visible to the delegated admin, so the join below drops links
            // to hidden or inactive desktops.
            var isApplicationGroupsPresent = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProbeDesktop).Where(app => app.LifecycleState == (int)LifecycleState.Active);
            // Requires the probe itself to be active, so an inactive or unknown id makes the
            // method return null.
            var probeRules = DatabaseContext.ProbeRules.Where(pr => pr.Id == probeId).Where(ru => ru.LifecycleState == (int)LifecycleState.Active);

            // The inner join keeps only links whose desktop survived the filter above, carrying
            // broker id, names and group details into the result.
            var exisitingRuleApps = probeRuleDesktopApp.Join(
                isApplicationGroupsPresent,
                ruleApps => ruleApps.DesktopId,
                apps => apps.Id,
                (ruleApps, apps) => new
                {
                    BrokerId = apps.DesktopBrokerId,
                    Name = apps.DesktopName,
                    DesktopGroupUuid = apps.DesktopGroupId,
                    DesktopGroupName = apps.DesktopGroup.Name
                });



            // The whole projection, including both nested lists, is translated into one database
            // query, and FirstOrDefault picks the single matching probe or null.
            return probeRules.Select(obj => new ProbeDesktopConfig
                                            {
                                                ConfigId = obj.Id,
                                                ConfigName = obj.Name,
                                                // Endpoints associated with probe
                                                ProbeEndpoints = obj.ProbeRuleEndpoints.Select(pe => new ProbeConfigEndpoint
                                                                                                    {
                                                                                                        EndpointId = pe.EndPointId,
                                                                                                        Name = pe.ProbeEndPoint.ClientName
                                                                                                    }).ToList(),
                                                ProbeDesktops = exisitingRuleApps.Select(pa => new ProbeConfigDesktop
                                                                                                {
                                                                                                    DesktopBrokerId = pa.BrokerId,
                                                                                                    DesktopName = pa.Name,
                                                                                                    DesktopGroupName = pa.DesktopGroupName,
                                                                                                    DesktopGroupUuid = pa.DesktopGroupUuid
                                                                                                }).ToList(),
                                                Email = obj.EmailAddress,
                                                ScheduledTime = obj.ExecutionTime,
                                            }).FirstOrDefault();
        }

        /// <summary>
        /// Gets Desktop probe logs
        /// </summary>
        public IQueryable<ProbeLogDesktop> GetDesktopProbeLogs(DateTime startDate, DateTime? endDate, ProbeStageName probeStageIdFilter, string desktopIdFilter, int? endpointIdFilter)
        {
            // The date pair is checked by the shared helper before any query is built.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // Both bounds are inclusive on ProbeStartTime.
            var logsRecords = DatabaseContext.ProbeLogDesktop.Where(x => x.ProbeStartTime >= startDate && x.ProbeStartTime <= endDate);

            // Only null skips this filter, and an empty string would match logs of desktops whose
            // broker id is empty.
            if (desktopIdFilter != null)
            {
                var desktopBrokerId = DatabaseContext.ProbeDesktop.Where(x => x.DesktopBrokerId == desktopIdFilter);
                // The Any subquery keeps logs whose desktop row has the given broker id, even when
                // several desktop rows share that broker id.
                logsRecords = logsRecords.Where(x => desktopBrokerId.Any(y => y.Id == x.DesktopId));
            }
            if (endpointIdFilter.HasValue)
                logsRecords = logsRecords.Where(x => x.EndPointId == endpointIdFilter);

            // Delegated-admin scope is applied after the other filters, and the query stays
            // deferred.
            logsRecords = DelegatedAdminHelper.Filter(_delegatedAdminUser, logsRecords);
            
            var stageId = (int)probeStageIdFilter;
            // ProbeStageName.All skips the stage filter. Any other stage keeps only logs with a
            // result row at that stage whose StageResult is false, meaning logs that failed there.
            if (stageId != (int)ProbeStageName.All)
            {
                var probeResults = DatabaseContext.ProbeResultDesktop;
                logsRecords = logsRecords.Join(
                probeResults, probeLogs => probeLogs.Id,
                probeResults => probeResults.ProbeLogId,
                (probeLogs, probeResults) => new
                { probeLogs, probeResults })
                .Where(x => x.probeResults.StageId == stageId && x.probeResults.StageResult == false)
                .Select(x => x.probeLogs);
            }
            // The returned query is not executed here, so callers can keep composing it.
            return logsRecords;
        }

        #region Repository helpers
        /// <summary>
        /// Get probe results details based on the filter parameters
        /// </summary>
        public IQueryable<DesktopProbeResultsDetails> GetDesktopProbeResultsDetails(DateTime startDate, DateTime? endDate, ProbeStageName probeStageIdFilter, string desktopIdFilter,
                                                               int? endpointIdFilter, int offset, int limit, ApplicationProbeResultsSortBy sortField, SortOrderType sortOrder)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetDesktopProbeResultsDetails method");
            var _desktopIdFilter = string.IsNullOrEmpty(desktopIdFilter) ? null : desktopIdFilter;//To indicate no filtering required filter value should be null

            // The normalised filter is passed on so that an empty desktop id behaves like no
            // filter.
            var probeLogs = GetDesktopProbeLogs(startDate, endDate, probeStageIdFilter, _desktopIdFilter, endpointIdFilter);

            int stageId = (int)probeStageIdFilter;
            // The inner join drops logs whose desktop row is absent. For All, the stage label is
            // the highest StageId among the log's results: results at stages 1, 2 and 3 give the
            // name of stage 3. Otherwise the requested stage's name is used.
            var responses = probeLogs.Join(
                        DatabaseContext.ProbeDesktop,
                        log => log.DesktopId,
                        probeDesktop => probeDesktop.Id,
                        (log, probeDesktop) => new DesktopProbeResultsDetails
                         {
                             Id = log.Id,
                             ProbeStartTime = log.ProbeStartTime,
                             ProbeResult = log.ProbeLogResult,
                             ProbeResultStageId = stageId == (int)ProbeStageName.All 
                                                            ?((ProbeStageName)log.ProbeResultDesktops.Max(x => x.StageId)).ToString()
                                                            :((ProbeStageName)stageId).ToString(),
                             DesktopName = probeDesktop.DesktopName,
                             DesktopGroupName = probeDesktop.DesktopGroup.Name, 
                             EndpointName = log.ProbeEndPoint.ClientName                            
                        });

            // Enum member names are joined with a space and parsed by System.Linq.Dynamic.Core.
            // The sort-field name must match a DesktopProbeResultsDetails property, and the
            // sort-order name must be an ordering keyword that library accepts.
            string filterString = sortField.ToString() + " " + sortOrder.ToString();
            // The lambda overloads of Skip and Take let Entity Framework send offset and limit as
            // parameters. Offset 20 with limit 10 returns rows 21 to 30 of the sorted set.
            var queryResult = responses.OrderBy(filterString).Skip(() => offset).Take(() => limit);
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetDesktopProbeResultsDetails method");
            // ToList runs the query here, so the returned IQueryable wraps an in-memory list and
            // any further operators run in memory.
            return queryResult.ToList().AsQueryable();
        }
        #endregion
    }
}
