/*
 * Adds two desktop-probe queries to the session repository. One counts failed stage results per
 * probe stage within a start and end time, scoped by the delegated-admin filter, and pairs each
 * count with the total probe runs in that window. The other lists active desktop probe rules with
 * their endpoint counts, sorted and paged. Both run their queries at once and return in-memory
 * lists wrapped as IQueryable.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Fma.Sdk.Utilities.Logging;
using System.Linq.Dynamic.Core;


using System.Data.Entity;
using ProbeObjectTypeEnum = Obrotro.Monitor.Model.Enums.LifecycleState;


namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<ProbeStageFailures> GetSummaryDesktopProbeFailuresCountForAllStages(DateTime startDate, DateTime? endDate)
        {
            IQueryable<ProbeLogDesktop> probeLogs = DatabaseContext.ProbeLogDesktop.Where(x => x.ProbeStartTime >= startDate && x.ProbeStartTime <= endDate);
            probeLogs = DelegatedAdminHelper.Filter(_delegatedAdminUser, probeLogs);
            // Runs its own count query now, over all filtered logs in the window whether or not
            // they failed; every output row carries this same total.
            int totalProbesLast24Hours = probeLogs.Count();
            // Only failed stage results are counted, grouped by stage; two failed results for one
            // stage in one run count twice.
            var probeResults = from probeLog in probeLogs
                               join probeResult in DatabaseContext.ProbeResultDesktop on probeLog.Id equals probeResult.ProbeLogId
                               where probeResult.StageResult == false
                               group probeResult by probeResult.StageId into probeStageResultsById
                               select new
                               {
                                   StageId = probeStageResultsById.Key,
                                   FailureCount = probeStageResultsById.Count()
                               };
            // Left join over every stage id, so stages without failures still appear: with stages
            // 1, 2 and 3 and four failures on stage 2, the rows are (1,0), (2,4), (3,0).
            var probeStageFailures = from probeStage in DatabaseContext.ProbeStages.Select(probeStage => probeStage.Id)
                                     join results in probeResults
                                         on probeStage equals results.StageId
                                         into stageFailures
                                     from result in stageFailures.DefaultIfEmpty()
                                     select new ProbeStageFailures
                                     {
                                         ProbeStageId = result == null ? probeStage : result.StageId,
                                         ProbeStageFailuresCount = result == null ? 0 : result.FailureCount,
                                         TotalProbeCount = totalProbesLast24Hours

                                     };

            return probeStageFailures.ToList().AsQueryable();
        }

        public IQueryable<AppProbes> GetDesktopProbes(int? probeId, AppProbesSortBy sortField, SortOrderType sortOrder, int offset, int limit)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetDesktopProbes");
            // The id filter is added only when an id is given; otherwise all active desktop rules
            // are returned.
            bool canFilterProbeInDB = probeId.HasValue;

            var dbProbeRules = DatabaseContext.ProbeRules.Where(ru => ru.LifecycleState == (int)ProbeObjectTypeEnum.ActiveProbe && ru.ProbeType == (int)ProbeType.DesktopProbe);

            if (canFilterProbeInDB)
            {
                dbProbeRules = dbProbeRules.Where(ru => ru.Id == probeId);
            }

            // Dynamic LINQ ordering built from the enum names; the trailing Id sort keeps paging
            // stable when the sort values tie.
            string orderbyClause = sortField.ToString() + " " + sortOrder.ToString() + ", Id asc";
            // The lambda forms of Skip and Take send offset and limit to the database as
            // parameters rather than constants.
            var probes = dbProbeRules.Select(rule => new AppProbes
            {
                Id = rule.Id,
                Name = rule.Name,
                EndPointCount = rule.ProbeRuleEndpoints.Count(),
                ModifiedDate = rule.ModifiedDate,
            }).OrderBy(orderbyClause).Skip(() => offset).Take(() => limit).ToList();


            return probes.AsQueryable();

        }


    }
}
