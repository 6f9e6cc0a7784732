/*
 * Builds probe log queries for the session repository. A shared filter narrows probe logs by start
 * time, application, endpoint and delegated-admin scope, and can keep only logs that failed a
 * chosen stage. The details method turns that query into result rows, sorts and pages them by a
 * dynamic string, and runs it. The count method reuses the same filter, so its total matches the
 * pages. Endpoint configuration joins an endpoint's active rules to their applications, keeping
 * only those that are active, enabled and in the delegated admin's scope.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Model.Enums;
using System.Linq.Dynamic.Core;
using LifeCycleStates = Obrotro.Monitor.Model.Enums.LifecycleState;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<ProbeLog> GetProbeLogs(DateTime startDate, DateTime? endDate, ProbeStageName probeStageIdFilter, Guid? appIdFilter, int? endpointIdFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            var probeLogsQuery = DatabaseContext.ProbeLogs.Where(x => x.ProbeStartTime >= startDate && x.ProbeStartTime <= endDate);

            if (appIdFilter != null && appIdFilter.HasValue)
            {
                probeLogsQuery = probeLogsQuery.Where(x => x.ApplicationId == appIdFilter);
            }

            if (endpointIdFilter != null && endpointIdFilter.HasValue)
            {
                probeLogsQuery = probeLogsQuery.Where(x => x.EndPointId == endpointIdFilter);
            }

            // The delegated-admin scope is applied to the probe logs themselves, before any stage
            // join, so both the details and count results respect it.
            probeLogsQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, probeLogsQuery);

            // Total means no stage filter. Any other stage joins each log to its ProbeResults rows
            // and keeps only logs that have a failed (StageResult false) row for that stage.
            if (probeStageIdFilter != ProbeStageName.Total)
            {
                var probeStageId = (int)probeStageIdFilter;

                probeLogsQuery = probeLogsQuery.Join(
                DatabaseContext.ProbeResults,
                probeLogs => probeLogs.Id,
                probeResults => probeResults.ProbeLogId,
                (probeLogs, probeResults) => new { probeLogs, probeResults })
                 .Where(x => x.probeResults.StageId == probeStageId
                         && x.probeResults.StageResult == false) // This is to find out which items which falied probe through stage filter..
                 .Select(x => x.probeLogs);
            }
            return probeLogsQuery;
        }

        public IQueryable<ApplicationProbeResultsDetails> GetApplicationProbeResultsDetails(DateTime startDate, DateTime? endDate, ProbeStageName probeStageIdFilter, Guid? appIdFilter, int? endpointIdFilter, int offset, int limit, ApplicationProbeResultsSortBy sortField, SortOrderType sortOrder)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetApplicationProbeResultsDetails method");
            var appProbeResults = GetProbeLogs(startDate, endDate, probeStageIdFilter, appIdFilter, endpointIdFilter);

            var probeStageId = (int)probeStageIdFilter;
            var probeLogsQuery = appProbeResults.Select(log => new ApplicationProbeResultsDetails
            {
                Id = log.Id,
                ProbeStartTime = log.ProbeStartTime,
                ProbeResult = log.ProbeLogResult,
                ProbeResultStageId = probeStageId == (int)ProbeStageName.Total
                                ? ((ProbeStageName)log.ProbeResults.Max(x => x.StageId)).ToString()
                                : ((ProbeStageName)probeStageId).ToString(),
                ApplicationName = log.Application.Name,
                EndpointName = log.ProbeEndPoint.ClientName,
            });

            // The string is parsed by System.Linq.Dynamic.Core, so the sortField enum names must
            // match properties of ApplicationProbeResultsDetails, and the sortOrder names must be
            // sort keywords the parser accepts.
            var orderBy = sortField.ToString() + " " + sortOrder.ToString();
            // The lambda overloads of Skip and Take let Entity Framework send offset and limit as
            // query parameters. For example, offset 20 and limit 10 return the 21st to 30th rows
            // of the sorted order.
            IQueryable<ApplicationProbeResultsDetails> ProbeLogResults = probeLogsQuery.OrderBy(orderBy).Skip(() => offset).Take(() => limit);
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetApplicationProbeResultsDetails method");
            // ToList runs the query here, and AsQueryable wraps the in-memory list, so any later
            // operators run in memory, not in the database.
            return ProbeLogResults.ToList().AsQueryable();
        }
        public int GetApplicationProbeResultsCount(DateTime startDate, DateTime? endDate, ProbeStageName probeStageIdFilter, Guid? appIdFilter, int? endpointIdFilter)
        {
            var appProbeResults = GetProbeLogs(startDate, endDate, probeStageIdFilter, appIdFilter, endpointIdFilter);
            // Counts with the same filters as the details query but without paging, giving the
            // total that the pages are drawn from.
            return appProbeResults.Count();
        }

        public IQueryable<EndpointConfig> GetEndpointConfig(int endpointId)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetEndpointConfig method");
            var endPointConfigQuery = DatabaseContext.ProbeRuleEndpoints
                .Where(e => e.EndPointId == endpointId)
                .Where(ru => ru.ProbeRule.LifecycleState == (int)LifeCycleStates.Active);

            var appIdQuery = DatabaseContext.ProbeRuleApplications;

            var appQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications).Where(app => app.LifecycleState == (int)LifeCycleStates.Active && app.Enabled == true);

            // Joins rule links to rule applications by RuleId, then to the filtered applications
            // by Id, giving one row for each active rule and visible application pair.
            var endpointConfig = endPointConfigQuery
                .Join(
                appIdQuery,
                rule => rule.RuleId,
                ruleApp => ruleApp.RuleId,
                (rule, ruleApp) => new { rule, ruleApp })
                .Join(
                appQuery,
                h => h.ruleApp.ApplicationId,
                app => app.Id,
                (h, app) => new EndpointConfig()
                { 
                    RuleId = h.rule.RuleId,
                    ExecutionTime = h.rule.ProbeRule.ExecutionTime,
                    ApplicationId = app.Id,
                    BrowserName = app.BrowserName,
                    PublishedName = app.PublishedName
                });

            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetEndpointConfig method");
            // Materialized before returning, like the details query, so the database work happens
            // inside this method.
            return endpointConfig.ToList().AsQueryable();
        }
    }
}
