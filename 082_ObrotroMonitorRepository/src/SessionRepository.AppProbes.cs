/*
 * Reads application-probe monitoring data: failure counts per stage over a time window, a sorted
 * page of active application probe rules, and one rule's configuration. Probe logs and
 * applications are narrowed by DelegatedAdminHelper.Filter with _delegatedAdminUser before they
 * are joined. The list methods run their query with ToList and wrap the rows with AsQueryable, so
 * any further query by callers runs in memory.
 */
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Repository.Helpers;
using System.Data.Entity;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<ProbeStageFailures> GetSummaryAppProbeFailuresCountForAllStages(DateTime startDate, DateTime? endDate)
        {
            // Both bounds are inclusive. If endDate is null, the lifted comparison is never true,
            // so no logs match and every stage reports zero.
            var probeLogsWithProbeResults = DatabaseContext.ProbeLogs
                       .Where(x => x.ProbeStartTime >= startDate && x.ProbeStartTime <= endDate);

            probeLogsWithProbeResults = DelegatedAdminHelper.Filter(_delegatedAdminUser, probeLogsWithProbeResults);
            // Counts every filtered log in the window, failed or not. This single total is copied
            // into each stage row as TotalProbeCount.
            var totalProbesLast24Hours = probeLogsWithProbeResults.Count();
            // Only results with a false StageResult are kept. They are grouped by StageId, so one
            // log that fails several stages counts once for each of those stages.
            var failedSummaryAppProbes = probeLogsWithProbeResults
                .Join(DatabaseContext.ProbeResults,
                    probeLog => probeLog.Id,
                    probeResult => probeResult.ProbeLogId,
                    (probeLog, probeResult) => new { probeLog, probeResult })
                .Where(h => h.probeResult.StageResult == false)
                .GroupBy(h => h.probeResult.StageId, h => h.probeResult);

            var probeStageFailures = failedSummaryAppProbes.Select(probeStageResultsById => new
            {
                ProbeStageId = probeStageResultsById.Key,
                FailureCount = probeStageResultsById.Count()
            });

            // A left outer join from every stage id onto the failure counts means stages with no
            // failures still appear. For example, stages 1, 2 and 3 with four failures only on
            // stage 2 give the pairs (1,0), (2,4) and (3,0).
            var stageFailures = DatabaseContext.ProbeStages.Select(probeStage => probeStage.Id).GroupJoin(probeStageFailures,
                    probeStage => probeStage, probeResult => probeResult.ProbeStageId,
                    (probeStage, results) => new { probeStage, results })
                .SelectMany(x => x.results.DefaultIfEmpty(), (x, result) => new ProbeStageFailures
                {
                    ProbeStageId = result == null ? x.probeStage : result.ProbeStageId,
                    ProbeStageFailuresCount = result == null ? 0 : result.FailureCount,
                    TotalProbeCount = totalProbesLast24Hours
                })
                .ToList()
                .AsQueryable();
            return stageFailures;
        }

        public IQueryable<AppProbes> GetAppProbes(int? probeId, AppProbesSortBy sortField,
            SortOrderType sortOrder, int offset, int limit)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetAppProbes");
            var probeIdWithValue = probeId.HasValue;
            // Only active rules of the application probe type are listed. A probeId, when given,
            // narrows this to at most that one rule.
            IQueryable<ProbeRule> rules = DatabaseContext.ProbeRules.Where(ru => ru.LifecycleState == (int)LifecycleState.Active && ru.ProbeType == (int)ProbeType.ApplicationProbeType);
            if (probeIdWithValue)
            {
                rules = rules.Where(ru => ru.Id == probeId);
            }
            // The System.Linq.Dynamic.Core sort text is built from the enum member names, as
            // "<field> <order>, Id asc". The Id tie-break keeps paging by offset stable when sort
            // values are equal.
            var orderColumn = sortField + " " + sortOrder + ", Id asc";
            // The lambda forms of Skip and Take let Entity Framework send offset and limit as
            // query parameters instead of constants.
            var result = rules.Select(rule => new AppProbes()
            {
                Id = rule.Id,
                Name = rule.Name,
                EndPointCount =
                    rule.ProbeRuleEndpoints.Count(),
                ModifiedDate = rule.ModifiedDate
            }).OrderBy(orderColumn).Skip(() => offset).Take(() => limit)
                .ToList()
                .AsQueryable();
            return result;
        }

        public ProbeConfig GetAppProbeConfig(int probeId)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetAppProbeConfig");
            // Only rule-to-application links whose application is active, enabled and visible to
            // the delegated admin survive the join below.
            var existingRuleApps = DatabaseContext.ProbeRuleApplications.Where(rule => rule.RuleId == probeId);
            var DelegatedUserIDApps = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications);
            var apps = DelegatedUserIDApps.Where(app => app.LifecycleState == (int)LifecycleState.Active && app.Enabled == true);

            var probeRules = DatabaseContext.ProbeRules.Where(pr => pr.Id == probeId)
                .Where(ru => ru.LifecycleState == (int)LifecycleState.Active);

            var probeApplications = existingRuleApps.Join(apps,
                    ruleApp => ruleApp.ApplicationId, app => app.Id,
                    (ruleApp, app) => new { AppId = app.Id, AppName = app.PublishedName });

            // Returns null when no active rule has probeId. Endpoint names come from each linked
            // ProbeEndPoint's ClientName.
            var result = probeRules.Select(obj => new ProbeConfig()
            {
                ConfigId = obj.Id,
                ConfigName = obj.Name,
                ProbeEndpoints = obj.ProbeRuleEndpoints.
                      Select(pe => new ProbeConfigEndpoint() { EndpointId = pe.EndPointId, Name = pe.ProbeEndPoint.ClientName })
                      .ToList(),
                ProbeApplications = probeApplications.Select(pa => new ProbeConfigApp() { AppId = pa.AppId, Name = pa.AppName }).ToList(),
                Email = obj.EmailAddress,
                ScheduledTime = obj.ExecutionTime
            }).FirstOrDefault();
            return result;
        }
    }
}
