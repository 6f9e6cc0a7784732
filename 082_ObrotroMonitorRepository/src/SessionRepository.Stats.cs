/*
 * Computes average logon-phase durations for desktop connections, grouped into fixed-length time
 * buckets over a date range. The public method shifts the range by an offset derived from the
 * granularity, then runs the query on a separate task that has its own database context and
 * repository. The caller's OperationContext is handed to that task so code running there sees the
 * same call context. Grouping and averaging are translated to SQL through DbFunctions, and the
 * caller blocks until the task has filled the result list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.ServiceModel;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository
    {
        #region Stats
        /// <summary>
        /// Get the logon duration breakdowns for a given period and desktop group
        /// </summary>
        public IList<LogOnDurationDetailsBreakdown> GetLogOnDurationDetails(
            DateTime startDate, DateTime endDate, Collection<Guid> desktopGroups, int granularity)
        {
            var queryStartDate = startDate;
            var queryEndDate = endDate;

            TimeSpan intervalOffset = GetGranularityOffset(granularity);
            // Treated as minutes: the grouping below multiplies it by 60 to get the bucket width
            // in seconds.
            int intervalLength = GetGranularityLength(granularity);

            // Both bounds move back by the same offset, so the window keeps its length and only
            // its alignment changes.
            queryStartDate = queryStartDate.Subtract(intervalOffset);
            queryEndDate = queryEndDate.Subtract(intervalOffset);

            // OperationContext.Current is bound to the calling thread, so it is captured here and
            // passed as the task state.
            var state = OperationContext.Current;
            //Start a task for the query and wait for it to complete:
            IList<LogOnDurationDetailsBreakdown> steps = null;
            var queryTask = System.Threading.Tasks.Task.Factory.StartNew(
                o =>
                    {
                        // Each query gets its own context, which is disposed when the task body
                        // ends.
                        using (var context = DatabaseContext.DatabaseContextCreator(DatabaseContext.VirtualSiteContext))
                        {
                            OperationContext.Current = (OperationContext)o;
                            // Uses the new context but the same delegated admin user, so the
                            // filter below applies the caller's scope.
                            var repository = new SessionRepository(context, _delegatedAdminUser);

                            // Keeps original desktop connections whose interactive end falls in
                            // [queryStartDate, queryEndDate), and an empty desktopGroups matches
                            // every group. The key rounds down to a bucket start: with a 60-minute
                            // interval and an end 5000 s after start, 5000 - 5000 % 3600 = 3600,
                            // giving start + 1 h.
                            var query = DelegatedAdminHelper.Filter(repository._delegatedAdminUser, repository.DatabaseContext.Connections)
                                .Where(connections => connections.InteractiveEndDate < queryEndDate && connections.InteractiveEndDate >= queryStartDate)
                                .Where(connections => desktopGroups.Contains(connections.Session.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                                .Where(connections => connections.InteractiveEndDate != null)
                                .Where(connections => connections.EstablishmentDate != null)
                                .Where(connections => connections.IsReconnect == false) // Only want to look at original connections
                                .Where(connections => connections.Session.LifecycleState != (int)LifecycleState.Unknown)
                                .Where(connections => connections.Session.LifecycleState != (int)LifecycleState.Terminated)
                                .Where(connections => connections.Session.Machine.MachineRole == (int)MachineRole.Desktop)
                                .GroupBy(connections => DbFunctions.AddSeconds(queryStartDate, DbFunctions.DiffSeconds(queryStartDate, connections.InteractiveEndDate) - DbFunctions.DiffSeconds(queryStartDate, connections.InteractiveEndDate) % (intervalLength * 60)));
                            // Durations are averaged in milliseconds, while Authentication and
                            // Brokering use their stored values as they are. An interactive phase
                            // longer than one day counts as 0, which lowers the average rather
                            // than dropping the row.
                            steps = query.Select(detailGrouping => new LogOnDurationDetailsBreakdown
                            {
                                Time = detailGrouping.Key,
                                Hdx = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.HdxStartDate, cxn.HdxEndDate)),
                                Gpo = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.GpoStartDate, cxn.GpoEndDate)),
                                Interactive = detailGrouping.Average(cxn => DbFunctions.DiffDays(cxn.InteractiveStartDate, cxn.InteractiveEndDate) > 1 ? 0 : DbFunctions.DiffMilliseconds(cxn.InteractiveStartDate, cxn.InteractiveEndDate)),
                                Authentication = detailGrouping.Average(cxn => cxn.AuthenticationDuration),
                                Brokering = detailGrouping.Average(cxn => cxn.BrokeringDuration),
                                ProfileLoad = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.ProfileLoadStartDate, cxn.ProfileLoadEndDate)),
                                LogonScripts = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.LogOnScriptsStartDate, cxn.LogOnScriptsEndDate)),
                                VmStart = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.VMStartStartDate, cxn.VMStartEndDate)),
                            }).ToList();
                        }
                    }, state);

            // Blocks until the task ends, and a failure inside the task is rethrown here as an
            // AggregateException.
            queryTask.Wait();

            // By this point the steps list has been filled
            return steps;
        }
        #endregion

        private enum ObjectType
        {
            Application = 0,
            ApplicationInstance = 1,
            Session = 2,
            Connection = 3,
            User = 4,
            Machine = 5,
            DesktopGroup = 6,
        }
    }
}
