/*
 * Holds query helpers for probe and delivery-group data, plus the code that turns
 * application-instance field names into per-table strings. The count and lookup methods read
 * through DatabaseContext, and some first narrow their sets with DelegatedAdminHelper.Filter using
 * _delegatedAdminUser. FormatFilters and FormatColumns both resolve each incoming field name
 * through AppInstanceTableMap to a column and an owning table. They then group the resulting
 * fragments by that table as an ObjectType. Each table's fragments are joined with " and ", and
 * the combined text comes back keyed by table.
 */
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Carries one log-on duration record: the nullable doubles hold per-phase times and stay
        /// null when a phase has no value, while Minute, Duration and the two counts are value
        /// types that default to zero or DateTime.MinValue.
        /// </summary>
        public class LogOnDurationDetailsBreakdown
        {
            public DateTime? Time;
            public double? Hdx;
            public double? Gpo;
            public double? Interactive;
            public double? Authentication;
            public double? Brokering;
            public double? ProfileLoad;
            public double? LogonScripts;
            public double? VmStart;
            public DateTime Minute;
            public double Duration;
            public int LogOns;
            public int LogOnCount;
        }

        /// <summary>
        /// The result is the number of rows GetDesktopProbeLogs yields for the given range and
        /// filters.
        /// </summary>
        public int GetDesktopProbeResultsCount(DateTime startDate, DateTime? endDate, ProbeStageName probeStageIdFilter, string desktopIdFilter, int? endpointIdFilter)
        {
            // An empty string is turned into null, so that an empty string and null reach
            // GetDesktopProbeLogs as the same value.
            desktopIdFilter = string.IsNullOrEmpty(desktopIdFilter) ? null : desktopIdFilter;

            return GetDesktopProbeLogs(startDate, endDate, probeStageIdFilter, desktopIdFilter, endpointIdFilter).Count();
        }

        public int GetProbeRulesCount(int probeType)
        {
            // Only rules of the given probe type whose LifecycleState equals Active are counted;
            // Count on the DbSet query is run by Entity Framework as one database count.
            return DatabaseContext.ProbeRules.Where(x => x.ProbeType == probeType && x.LifecycleState == (int)LifecycleState.Active).Count();
        }

        public IQueryable<EndpointDesktopConfig> GetDesktopEndpointConfig(int endpointId)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetDesktopEndpointConfig method");

            // Selects the rule links for this endpoint, keeping only those whose rule is Active.
            var endPointConfigQuery = DatabaseContext.ProbeRuleEndpoints
                                       .Where(e => e.EndPointId == endpointId)
                                       .Where(ru => ru.ProbeRule.LifecycleState == (int)LifecycleState.Active);

            // The rule-to-desktop links are taken unfiltered; the desktop side is narrowed in the
            // next query.
            var desktopIdQuery = DatabaseContext.ProbeRuleDesktop;

            // Desktops are limited to what the delegated admin user's filter allows, and to Active
            // ones.
            var desktopQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProbeDesktop).Where(a => a.LifecycleState == (int)LifecycleState.Active);

            // Both joins are inner joins. A rule linked to three desktops yields three rows. A
            // rule with no desktop link, or whose desktop was removed by the admin or Active
            // filter, yields none.
            var endpointConfig =
                (from rule in endPointConfigQuery
                 join ruleDesktop in desktopIdQuery on rule.RuleId equals ruleDesktop.RuleId
                 select new
                 {
                     rule,
                     ruleDesktop,
                 }
                ).Join(desktopQuery, h => h.ruleDesktop.DesktopId, item => item.Id,
                    (h, item) => new EndpointDesktopConfig
                    {
                        RuleId = h.rule.RuleId,
                        ExecutionTime = h.rule.ProbeRule.ExecutionTime,
                        DesktopBrokerId = item.DesktopBrokerId,
                        DesktopName = item.DesktopName,
                    }
                );

            // The query has not yet run at this point; it executes at the ToList below, after the
            // exit trace is written.
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetDesktopEndpointConfig method");

            // ToList runs the database query here. AsQueryable then wraps the in-memory list, so
            // any further LINQ a caller adds runs in memory rather than in the database.
            return endpointConfig.ToList().AsQueryable();
        }

        public string GetDeliveryGroupNameByUuid(Guid? deliveryGroupId)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetDeliveryGroupNameByUuid method");

            // When several machine summaries share the group, the name comes from whichever row
            // FirstOrDefault returns. The result is null when no summary visible to the delegated
            // admin user matches.
            var deliveryGroupName = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.MachineSummaries)
                                            .Where(log => log.DesktopGroupId == deliveryGroupId)
                                            .Select(log => log.DesktopGroup.Name).FirstOrDefault();

            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetDeliveryGroupNameByUuid method");
            return deliveryGroupName;
        }

        /// <summary>
        /// Maps each filterable field to its column name, a type name and its owning table. Each
        /// TableName must parse as an ObjectType member, or Enum.Parse in the format methods
        /// throws.
        /// </summary>
        private static readonly Dictionary<ApplicationInstanceField, FieldAndTypeAndTableData> AppInstanceTableMap = new Dictionary<ApplicationInstanceField, FieldAndTypeAndTableData>
            {
                {ApplicationInstanceField.ApplicationName, new FieldAndTypeAndTableData { FieldName = "Name", TypeName = "string", TableName = "Application" }},
                {ApplicationInstanceField.ApplicationPublishedName, new FieldAndTypeAndTableData { FieldName = "PublishedName", TypeName = "string", TableName = "Application" }},
                {ApplicationInstanceField.ApplicationType, new FieldAndTypeAndTableData { FieldName = "ApplicationType", TypeName = "Int32", TableName = "Application" }},
                {ApplicationInstanceField.ApplicationLifecycleState, new FieldAndTypeAndTableData { FieldName = "LifecycleState", TypeName = "Int32", TableName = "Application" }},

                {ApplicationInstanceField.SessionStartDate, new FieldAndTypeAndTableData { FieldName = "StartDate", TypeName = "DateTime", TableName = "ApplicationInstance" }},
                {ApplicationInstanceField.SessionEndDate, new FieldAndTypeAndTableData { FieldName = "EndDate", TypeName = "DateTime?", TableName = "ApplicationInstance" }},
                {ApplicationInstanceField.SessionConnectionState, new FieldAndTypeAndTableData { FieldName = "ConnectionState", TypeName = "Int32", TableName = "Session" }},
                {ApplicationInstanceField.SessionLifecycleState, new FieldAndTypeAndTableData { FieldName = "LifecycleState", TypeName = "Int32", TableName = "Session" }},
                {ApplicationInstanceField.SessionType, new FieldAndTypeAndTableData { FieldName = "SessionType", TypeName = "Int32", TableName = "Session" }},
                {ApplicationInstanceField.SessionIdleSinceTime, new FieldAndTypeAndTableData { FieldName = "SessionIdleTime", TypeName = "DateTime?", TableName = "Session" }},
                {ApplicationInstanceField.SessionIsAnonymous, new FieldAndTypeAndTableData { FieldName = "IsAnonymous", TypeName = "bool", TableName = "Session" }},

                {ApplicationInstanceField.UserName, new FieldAndTypeAndTableData { FieldName = "UserName", TypeName = "String", TableName = "User" }},
                {ApplicationInstanceField.UserUpn, new FieldAndTypeAndTableData { FieldName = "Upn", TypeName = "String", TableName = "User" }},
                {ApplicationInstanceField.UserFullName, new FieldAndTypeAndTableData { FieldName = "FullName", TypeName = "String", TableName = "User" }},

                {ApplicationInstanceField.ClientName, new FieldAndTypeAndTableData { FieldName = "ClientName", TypeName = "String", TableName = "Connection" }},
                {ApplicationInstanceField.ClientAddress, new FieldAndTypeAndTableData { FieldName = "ClientAddress", TypeName = "String", TableName = "Connection" }},
                {ApplicationInstanceField.ClientVersion, new FieldAndTypeAndTableData { FieldName = "ClientVersion", TypeName = "String", TableName = "Connection" }},
                {ApplicationInstanceField.ClientPlatform, new FieldAndTypeAndTableData { FieldName = "Protocol", TypeName = "String", TableName = "Connection" }},

                {ApplicationInstanceField.MachineName, new FieldAndTypeAndTableData { FieldName = "Name", TypeName = "String", TableName = "Machine" }},
                {ApplicationInstanceField.MachineDnsName, new FieldAndTypeAndTableData { FieldName = "DnsName", TypeName = "String", TableName = "Machine" }},
                {ApplicationInstanceField.MachineIpAddress, new FieldAndTypeAndTableData { FieldName = "IPAddress", TypeName = "String", TableName = "Machine" }},
                {ApplicationInstanceField.MachineAgentVersion, new FieldAndTypeAndTableData { FieldName = "AgentVersion", TypeName = "String", TableName = "Machine" }},
                {ApplicationInstanceField.MachineOsType, new FieldAndTypeAndTableData { FieldName = "OSType", TypeName = "String", TableName = "Machine" }},

                {ApplicationInstanceField.DesktopGroupName, new FieldAndTypeAndTableData { FieldName = "Name", TypeName = "String", TableName = "DesktopGroup" }},
                {ApplicationInstanceField.DesktopGroupSessionSupport, new FieldAndTypeAndTableData { FieldName = "SessionSupport", TypeName = "Int32", TableName = "DesktopGroup" }},
            };

        /// <summary>
        /// Builds one condition string per table. For example, criteria on UserName and UserUpn
        /// give the User key "UserName&lt;op&gt;&lt;value&gt; and Upn&lt;op&gt;&lt;value&gt;". An
        /// empty list gives an empty dictionary.
        /// </summary>
        private static Dictionary<ObjectType, string> FormatFilters(List<FilterData> searchCriterionCollection)
        {
            var filtersDictionary = new Dictionary<ObjectType, StringBuilder>();

            foreach (var searchCriterion in searchCriterionCollection)
            {
                // Enum.Parse is case-sensitive here: an unknown Field or ComparisonType string
                // throws ArgumentException. A valid field missing from AppInstanceTableMap throws
                // KeyNotFoundException.
                var filterField = (ApplicationInstanceField)Enum.Parse(typeof(ApplicationInstanceField), searchCriterion.Field); // convert string to enum;
                var comparisonType = (FieldComparisonType)Enum.Parse(typeof(FieldComparisonType), searchCriterion.ComparisonType); // convert string to enum
                var tableFilter = (ObjectType)Enum.Parse(typeof(ObjectType), AppInstanceTableMap[filterField].TableName);

                // The first criterion for a table starts a new builder, and each later one is
                // preceded by " and ". Append returns the same builder, so the reassignment leaves
                // the entry unchanged.
                if (!filtersDictionary.ContainsKey(tableFilter))
                {
                    filtersDictionary[tableFilter] = new StringBuilder();
                }
                else
                {
                    filtersDictionary[tableFilter] = filtersDictionary[tableFilter].Append(" and ");
                }

                // Each fragment is the column name, then the operator text from
                // FieldComparisonMap, then the value text that GetComparisonString produces for
                // this criterion.
                filtersDictionary[tableFilter].Append(AppInstanceTableMap[filterField].FieldName + CommonDynamicLinqHelper.FieldComparisonMap[comparisonType] + CommonDynamicLinqHelper.GetComparisonString(searchCriterion));
            }

            // Converts each table's builder into its final string; keys are unique because they
            // came from the builder dictionary.
            var returnFiltersDictionary = new Dictionary<ObjectType, string>();
            foreach (var filter in filtersDictionary)
            {
                returnFiltersDictionary.Add(filter.Key, filter.Value.ToString());
            }

            return returnFiltersDictionary;
        }

        /// <summary>
        /// Groups the visible column names by owning table, using the same map and the same " and "
        /// separator as FormatFilters. For example, MachineName and MachineDnsName give the Machine
        /// key "Name and DnsName". A column listed twice appears twice.
        /// </summary>
        private static Dictionary<ObjectType, string> FormatColumns(List<string> visibleColumns)
        {
            var filtersDictionary = new Dictionary<ObjectType, StringBuilder>();

            foreach (var visibleColumn in visibleColumns)
            {
                // An unrecognized column name throws ArgumentException from Enum.Parse. No partial
                // dictionary is returned in that case.
                var filterField = (ApplicationInstanceField)Enum.Parse(typeof(ApplicationInstanceField), visibleColumn); // convert string to enum;

                var tableFilter = (ObjectType)Enum.Parse(typeof(ObjectType), AppInstanceTableMap[filterField].TableName);

                if (!filtersDictionary.ContainsKey(tableFilter))
                {
                    filtersDictionary[tableFilter] = new StringBuilder();
                }
                else
                {
                    // Same separator logic as in FormatFilters: only the second and later columns
                    // of a table are prefixed.
                    filtersDictionary[tableFilter] = filtersDictionary[tableFilter].Append(" and ");
                }

                filtersDictionary[tableFilter].Append(AppInstanceTableMap[filterField].FieldName);
            }

            // The string form of each table's builder is returned, keyed by ObjectType.
            var returnFiltersDictionary = new Dictionary<ObjectType, string>();
            foreach (var filter in filtersDictionary)
            {
                returnFiltersDictionary.Add(filter.Key, filter.Value.ToString());
            }

            return returnFiltersDictionary;
        }

    }
}
