/*
 * Builds two query shapes over DatabaseContext, both as IQueryable, so nothing reaches the
 * database until a terminal call. GetHistoricalApplicationErrorsCount starts from application
 * errors passed through DelegatedAdminHelper.Filter. It narrows them by a report-date window and
 * by optional published application, process name and desktop group filters, then counts them in
 * one SQL statement. GetTableJoinResult takes an ApplicationInstanceData query that is already
 * composed and inner-joins one more table chosen by an ObjectType. It copies that table's columns
 * into a fresh projection and carries every other field forward. Repeated calls therefore build a
 * chain of joins in which later join keys come from fields written by earlier steps.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <param name="publishedAppIdFilters">A <see langword="null"/> or <see cref="Guid.Empty"/> value means no filtering.</param>
        /// <param name="desktopGroupFilters">A <see langword="null"/> parameter means no filtering.</param>
        /// <param name="processNameFilters">A <see langword="null"/> parameter means no filtering.</param>
        public long GetHistoricalApplicationErrorsCount(Guid? publishedAppIdFilters, Collection<Guid> desktopGroupFilters, Collection<string> processNameFilters, DateTime startDate, DateTime? endDate)
        {
            // Runs before any query is composed, so the dates it checks are exactly the ones used
            // by the report-date window below.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // The null test comes first so that publishedAppIdFilters.Value in the lambdas below
            // is only reached for a real id. The comparison with Guid.Empty uses the lifted
            // nullable operator. Both null and Guid.Empty turn this filter off.
            var shouldFilterByPublishedApp = publishedAppIdFilters != null && Guid.Empty != publishedAppIdFilters;
            // Any returns false for an empty collection. An empty collection therefore turns the
            // filter off exactly like null, rather than matching nothing.
            var shouldFilterByDesktopGroup = desktopGroupFilters != null && desktopGroupFilters.Any();
            // As with desktop groups, an empty process name collection is treated the same as
            // null.
            var shouldFilterByProcessName = processNameFilters != null && processNameFilters.Any();

            // The date window is inclusive at both ends: an error reported exactly at startDate or
            // exactly at endDate is counted. A null endDate makes the range open-ended. Because
            // endDate is captured in the lambda, the null test becomes part of the generated SQL
            // rather than being decided in C#.
            var query = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationErrors)
                .Where(appError => appError.ErrorReportedDate >= startDate && (endDate == null || appError.ErrorReportedDate <= endDate));

            // Two conditions must both hold for an error to remain. Its faulting executable path
            // must equal the path of the selected application, and its machine's desktop group
            // must list that application.
            if (shouldFilterByPublishedApp)
            {
                // This subquery is never run on its own; it is embedded in the error query. If the
                // id is unknown, or is not returned by DelegatedAdminHelper.Filter, it yields no
                // paths and the count below becomes 0.
                var filteredApplications = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications)
                    .Where(app => app.Id == publishedAppIdFilters.Value);

                // Contains over a subquery translates to an IN or EXISTS test in SQL. The second
                // Where walks the Machine, DesktopGroup and Applications navigation properties. An
                // error with no machine, or whose machine has no desktop group, therefore drops
                // out while this filter is active.
                query = query.Where(f => filteredApplications.Select(a => a.Path).Contains(f.FaultingApplicationPath))
                    .Where(f => f.Machine.DesktopGroup.Applications.Select(a => a.Id).Contains(publishedAppIdFilters.Value));
            }

            // Each filter only adds an AND condition to the same query, so the order of these
            // blocks does not change the count.
            if (shouldFilterByProcessName)
            {
                // The values of the in-memory collection are sent as an SQL IN list. Matching is
                // equality on ProcessName as the database compares strings.
                query = query.Where(appError => processNameFilters.Contains(appError.ProcessName));
            }
            if (shouldFilterByDesktopGroup)
            {
                // The desktop group is reached through the error's Machine navigation. Errors
                // whose machine has no desktop group never match a non-empty filter list.
                query = query.Where(appError => desktopGroupFilters.Contains(appError.Machine.DesktopGroup.Id));
            }

            // Projecting to Id before Count keeps the SQL a plain COUNT over the filtered rows;
            // this is the single point where the database is queried. The int from Count widens
            // implicitly to the long return type.
            return query.Select(appError => appError.Id).Count();
        }

        /// <summary>
        /// Adds one join to partialResult and returns the extended query without running it. The
        /// case for objectType picks the table and passes it through DelegatedAdminHelper.Filter,
        /// except for users. It then applies any predicate stored under the same ObjectType in
        /// formatFilterMap and inner-joins on a key held in the current rows. Rows with no match,
        /// including rows whose key is null, are dropped, and a key matching several rows
        /// multiplies them.
        /// </summary>
        private IQueryable<ApplicationInstanceData> GetTableJoinResult(IQueryable<ApplicationInstanceData> partialResult, ObjectType objectType, Dictionary<ObjectType, string> formatFilterMap)
        {
            // An objectType with no case here leaves partialResult untouched, and it is returned
            // exactly as passed in.
            switch (objectType)
            {
                // Joins ApplicationId to the application's Id and overwrites the name, published
                // name, type and state. ApplicationState is taken from the LifecycleState column.
                case ObjectType.Application:
                    // A formatFilterMap value is a dynamic LINQ predicate string applied through
                    // System.Linq.Dynamic.Core; when the key is absent no extra condition is
                    // added. A null formatFilterMap makes ContainsKey throw
                    // NullReferenceException. Every case below uses this same lookup.
                    var applications =
                        formatFilterMap.ContainsKey(ObjectType.Application)
                            ? DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications).Where(formatFilterMap[ObjectType.Application])
                            : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications);
                    // Every case initializes the same ApplicationInstanceData members in the same
                    // order. EF6 rejects a query that initializes one type in structurally
                    // different ways within a single query. Chained joins therefore only translate
                    // while all seven projections here stay aligned when a member is added,
                    // removed or moved.
                    partialResult = partialResult.Join(applications, result => result.ApplicationId, app => app.Id,
                        (result, app) => new ApplicationInstanceData
                        {
                            ApplicationName = app.Name,
                            PublishedName = app.PublishedName,
                            ApplicationType = app.ApplicationType,
                            ApplicationState = app.LifecycleState,
                            ApplicationStartDate = result.ApplicationStartDate,
                            ApplicationEndDate = result.ApplicationEndDate,
                            SessionState = result.SessionState,
                            SessionIdleTime = result.SessionIdleTime,
                            Anonymous = result.Anonymous,
                            ClientName = result.ClientName,
                            ClientAddress = result.ClientAddress,
                            ClientVersion = result.ClientVersion,
                            Protocol = result.Protocol,
                            AssociatedUserName = result.AssociatedUserName,
                            AssociatedUserUpn = result.AssociatedUserUpn,
                            AssociatedUserFullName = result.AssociatedUserFullName,
                            MachineName = result.MachineName,
                            DnsName = result.DnsName,
                            IPAddress = result.IPAddress,
                            AgentVersion = result.AgentVersion,
                            OSType = result.OSType,
                            DeliveryGroupName = result.DeliveryGroupName,
                            SessionSupport = result.SessionSupport,
                            ApplicationId = app.Id,
                            ApplicationInstanceId = result.ApplicationInstanceId,
                            SessionKey = result.SessionKey,
                            CurrentConnectionId = result.CurrentConnectionId,
                            UserId = result.UserId,
                            UserSid = result.UserSid,
                            MachineId = result.MachineId,
                            MachineSid = result.MachineSid,
                            DesktopGroupId = result.DesktopGroupId,
                        });
                    break;

                // Unlike the other cases, the new table is the outer side of the join. Open
                // instances are matched to current rows by SessionKey, so the output has one row
                // per matching open instance rather than one per input row.
                case ObjectType.ApplicationInstance:
                    // Instances go through DelegatedAdminHelper.Filter and the optional predicate
                    // before the open-instance condition is added in the join expression.
                    var applicationInstances =
                        formatFilterMap.ContainsKey(ObjectType.ApplicationInstance)
                            ? DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationInstances).Where(formatFilterMap[ObjectType.ApplicationInstance])
                            : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationInstances);
                    // Example: if partialResult holds 2 rows with SessionKey K, and K has 3
                    // instances whose EndDate is null, the join yields 6 rows. Each row carries
                    // its instance's own Id, ApplicationId and StartDate. Instances with a
                    // non-null EndDate are excluded, so ApplicationEndDate is always null after
                    // this step.
                    partialResult = applicationInstances.Where(x => x.EndDate == null).Join(partialResult, appInstance => appInstance.SessionKey, result => result.SessionKey,
                        (appInstance, result) => new ApplicationInstanceData
                        {
                            ApplicationName = result.ApplicationName,
                            PublishedName = result.PublishedName,
                            ApplicationType = result.ApplicationType,
                            ApplicationState = result.ApplicationState,
                            ApplicationStartDate = appInstance.StartDate,
                            ApplicationEndDate = appInstance.EndDate,
                            SessionState = result.SessionState,
                            SessionIdleTime =result.SessionIdleTime,
                            Anonymous=result.Anonymous,
                            ClientName = result.ClientName,
                            ClientAddress = result.ClientAddress,
                            ClientVersion = result.ClientVersion,
                            Protocol = result.Protocol,
                            AssociatedUserName = result.AssociatedUserName,
                            AssociatedUserUpn = result.AssociatedUserUpn,
                            AssociatedUserFullName = result.AssociatedUserFullName,
                            MachineName = result.MachineName,
                            DnsName = result.DnsName,
                            IPAddress = result.IPAddress,
                            AgentVersion = result.AgentVersion,
                            OSType = result.OSType,
                            DeliveryGroupName = result.DeliveryGroupName,
                            SessionSupport = result.SessionSupport,
                            ApplicationId = appInstance.ApplicationId,
                            ApplicationInstanceId = appInstance.Id,
                            SessionKey = appInstance.SessionKey,
                            CurrentConnectionId = result.CurrentConnectionId,
                            UserId = result.UserId,
                            UserSid = result.UserSid,
                            MachineId = result.MachineId,
                            MachineSid = result.MachineSid,
                            DesktopGroupId = result.DesktopGroupId,
                        });
                    break;

                // Joins on SessionKey and replaces the session state, idle time and anonymity
                // flag. It also replaces the ids that other cases join on: CurrentConnectionId for
                // Connection, UserId for User and MachineId for Machine.
                case ObjectType.Session:
                    var sessions =
                        formatFilterMap.ContainsKey(ObjectType.Session)
                            ? DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions).Where(formatFilterMap[ObjectType.Session])
                            : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions);
                    // Only sessions with no EndDate are kept. A row whose session has ended is
                    // dropped here even if every other condition matched.
                    sessions = sessions.Where(x => x.EndDate == null);
                    // UserSid and MachineSid are read through the session's User and Machine
                    // navigation properties. EF turns these into further joins inside the same SQL
                    // statement.
                    partialResult = partialResult.Join(sessions, result => result.SessionKey, session => session.SessionKey,
                        (result, session) => new ApplicationInstanceData
                        {
                            ApplicationName = result.ApplicationName,
                            PublishedName = result.PublishedName,
                            ApplicationType = result.ApplicationType,
                            ApplicationState = result.ApplicationState,
                            ApplicationStartDate = result.ApplicationStartDate,
                            ApplicationEndDate = result.ApplicationEndDate,
                            SessionState = session.ConnectionState,
                            SessionIdleTime = session.SessionIdleTime,
                            Anonymous = session.IsAnonymous,
                            ClientName = result.ClientName,
                            ClientAddress = result.ClientAddress,
                            ClientVersion = result.ClientVersion,
                            Protocol = result.Protocol,
                            AssociatedUserName = result.AssociatedUserName,
                            AssociatedUserUpn = result.AssociatedUserUpn,
                            AssociatedUserFullName = result.AssociatedUserFullName,
                            MachineName = result.MachineName,
                            DnsName = result.DnsName,
                            IPAddress = result.IPAddress,
                            AgentVersion = result.AgentVersion,
                            OSType = result.OSType,
                            DeliveryGroupName = result.DeliveryGroupName,
                            SessionSupport = result.SessionSupport,
                            ApplicationId = result.ApplicationId,
                            ApplicationInstanceId = result.ApplicationInstanceId,
                            SessionKey = session.SessionKey,
                            CurrentConnectionId = session.CurrentConnectionId,
                            UserId = session.UserId,
                            UserSid = session.User.Sid,
                            MachineId = session.MachineId,
                            MachineSid = session.Machine.Sid,
                            DesktopGroupId = result.DesktopGroupId,
                        });
                    break;

                // Joins UserId to the user's Id and replaces the three associated-user name fields
                // and UserSid.
                case ObjectType.User:
                    // Users are read directly from DatabaseContext.Users, without the
                    // DelegatedAdminHelper.Filter step that every other case applies. A
                    // formatFilterMap predicate for User still narrows them.
                    var users =
                        formatFilterMap.ContainsKey(ObjectType.User)
                            ? DatabaseContext.Users.Where(formatFilterMap[ObjectType.User])
                            : DatabaseContext.Users;

                    // A null UserId matches no user in SQL, so such a row is removed by this inner
                    // join.
                    partialResult = partialResult.Join(users, result => result.UserId, user => user.Id,
                        (result, user) => new ApplicationInstanceData
                        {
                            ApplicationName = result.ApplicationName,
                            PublishedName = result.PublishedName,
                            ApplicationType = result.ApplicationType,
                            ApplicationState = result.ApplicationState,
                            ApplicationStartDate = result.ApplicationStartDate,
                            ApplicationEndDate = result.ApplicationEndDate,
                            SessionState = result.SessionState,
                            SessionIdleTime = result.SessionIdleTime,
                            Anonymous = result.Anonymous,
                            ClientName = result.ClientName,
                            ClientAddress = result.ClientAddress,
                            ClientVersion = result.ClientVersion,
                            Protocol = result.Protocol,
                            AssociatedUserName = user.UserName,
                            AssociatedUserUpn = user.Upn,
                            AssociatedUserFullName = user.FullName,
                            MachineName = result.MachineName,
                            DnsName = result.DnsName,
                            IPAddress = result.IPAddress,
                            AgentVersion = result.AgentVersion,
                            OSType = result.OSType,
                            DeliveryGroupName = result.DeliveryGroupName,
                            SessionSupport = result.SessionSupport,
                            ApplicationId = result.ApplicationId,
                            ApplicationInstanceId = result.ApplicationInstanceId,
                            SessionKey = result.SessionKey,
                            CurrentConnectionId = result.CurrentConnectionId,
                            UserId = user.Id,
                            UserSid = user.Sid,
                            MachineId = result.MachineId,
                            MachineSid = result.MachineSid,
                            DesktopGroupId = result.DesktopGroupId,
                        });
                    break;

                // Joins CurrentConnectionId to the connection's Id and replaces the client name,
                // address, version and protocol.
                case ObjectType.Connection:
                    var connections =
                        formatFilterMap.ContainsKey(ObjectType.Connection)
                            ? DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections).Where(formatFilterMap[ObjectType.Connection])
                            : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections);
                    // The key is the connection's Id, so each row meets at most one connection
                    // unless Ids repeat. A row whose CurrentConnectionId is null drops out.
                    partialResult = partialResult.Join(connections, result => result.CurrentConnectionId, connection => connection.Id,
                        (result, connection) => new ApplicationInstanceData
                        {
                            ApplicationName = result.ApplicationName,
                            PublishedName = result.PublishedName,
                            ApplicationType = result.ApplicationType,
                            ApplicationState = result.ApplicationState,
                            ApplicationStartDate = result.ApplicationStartDate,
                            ApplicationEndDate = result.ApplicationEndDate,
                            SessionState = result.SessionState,
                            SessionIdleTime = result.SessionIdleTime,
                            Anonymous = result.Anonymous,
                            ClientName = connection.ClientName,
                            ClientAddress = connection.ClientAddress,
                            ClientVersion = connection.ClientVersion,
                            Protocol = connection.Protocol,
                            AssociatedUserName = result.AssociatedUserName,
                            AssociatedUserUpn = result.AssociatedUserUpn,
                            AssociatedUserFullName = result.AssociatedUserFullName,
                            MachineName = result.MachineName,
                            DnsName = result.DnsName,
                            IPAddress = result.IPAddress,
                            AgentVersion = result.AgentVersion,
                            OSType = result.OSType,
                            DeliveryGroupName = result.DeliveryGroupName,
                            SessionSupport = result.SessionSupport,
                            ApplicationId = result.ApplicationId,
                            ApplicationInstanceId = result.ApplicationInstanceId,
                            SessionKey = result.SessionKey,
                            CurrentConnectionId = connection.Id,
                            UserId = result.UserId,
                            UserSid = result.UserSid,
                            MachineId = result.MachineId,
                            MachineSid = result.MachineSid,
                            DesktopGroupId = result.DesktopGroupId,
                        });

                    break;
                // Joins MachineId to the machine's Id and replaces the name, DNS name, IP address,
                // agent version and OS type. It also overwrites DesktopGroupId with the machine's
                // own value, which is the key the DesktopGroup case joins on.
                case ObjectType.Machine:
                    var machines =
                        formatFilterMap.ContainsKey(ObjectType.Machine)
                            ? DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines).Where(formatFilterMap[ObjectType.Machine])
                            : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines);
                    // Example: a row with MachineId M, whose machine record has DesktopGroupId G,
                    // leaves this step with DesktopGroupId G, whatever value the row held before.
                    partialResult = partialResult.Join(machines, result => result.MachineId, machine => machine.Id,
                        (result, machine) => new ApplicationInstanceData
                        {
                            ApplicationName = result.ApplicationName,
                            PublishedName = result.PublishedName,
                            ApplicationType = result.ApplicationType,
                            ApplicationState = result.ApplicationState,
                            ApplicationStartDate = result.ApplicationStartDate,
                            ApplicationEndDate = result.ApplicationEndDate,
                            SessionState = result.SessionState,
                            SessionIdleTime = result.SessionIdleTime,
                            Anonymous = result.Anonymous,
                            ClientName = result.ClientName,
                            ClientAddress = result.ClientAddress,
                            ClientVersion = result.ClientVersion,
                            Protocol = result.Protocol,
                            AssociatedUserName = result.AssociatedUserName,
                            AssociatedUserUpn = result.AssociatedUserUpn,
                            AssociatedUserFullName = result.AssociatedUserFullName,
                            MachineName = machine.Name,
                            DnsName = machine.DnsName,
                            IPAddress = machine.IPAddress,
                            AgentVersion = machine.AgentVersion,
                            OSType = machine.OSType,
                            DeliveryGroupName = result.DeliveryGroupName,
                            SessionSupport = result.SessionSupport,
                            ApplicationId = result.ApplicationId,
                            ApplicationInstanceId = result.ApplicationInstanceId,
                            SessionKey = result.SessionKey,
                            CurrentConnectionId = result.CurrentConnectionId,
                            UserId = result.UserId,
                            UserSid = result.UserSid,
                            MachineId = machine.Id,
                            MachineSid = machine.Sid,
                            DesktopGroupId = machine.DesktopGroupId,
                        });
                    break;

                // Joins DesktopGroupId to the group's Id, then fills DeliveryGroupName from the
                // group's Name and SessionSupport from the group.
                case ObjectType.DesktopGroup:
                    var desktopGroups =
                        formatFilterMap.ContainsKey(ObjectType.DesktopGroup)
                            ? DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups).Where(formatFilterMap[ObjectType.DesktopGroup])
                            : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups);
                    // A row whose DesktopGroupId is null finds no group and is removed by this
                    // inner join.
                    partialResult = partialResult.Join(desktopGroups, result => result.DesktopGroupId, dg => dg.Id,
                        (result, dg) => new ApplicationInstanceData
                        {
                            ApplicationName = result.ApplicationName,
                            PublishedName = result.PublishedName,
                            ApplicationType = result.ApplicationType,
                            ApplicationState = result.ApplicationState,
                            ApplicationStartDate = result.ApplicationStartDate,
                            ApplicationEndDate = result.ApplicationEndDate,
                            SessionState = result.SessionState,
                            SessionIdleTime = result.SessionIdleTime,
                            Anonymous = result.Anonymous,
                            ClientName = result.ClientName,
                            ClientAddress = result.ClientAddress,
                            ClientVersion = result.ClientVersion,
                            Protocol = result.Protocol,
                            AssociatedUserName = result.AssociatedUserName,
                            AssociatedUserUpn = result.AssociatedUserUpn,
                            AssociatedUserFullName = result.AssociatedUserFullName,
                            MachineName = result.MachineName,
                            DnsName = result.DnsName,
                            IPAddress = result.IPAddress,
                            AgentVersion = result.AgentVersion,
                            OSType = result.OSType,
                            DeliveryGroupName = dg.Name,
                            SessionSupport = dg.SessionSupport,
                            ApplicationId = result.ApplicationId,
                            ApplicationInstanceId = result.ApplicationInstanceId,
                            SessionKey = result.SessionKey,
                            CurrentConnectionId = result.CurrentConnectionId,
                            UserId = result.UserId,
                            UserSid = result.UserSid,
                            MachineId = result.MachineId,
                            MachineSid = result.MachineSid,
                            DesktopGroupId = dg.Id,
                        });
                    break;
            }

            // The returned query is still unexecuted. It can be passed back in with another
            // ObjectType to add a further join, or be materialized by the caller.
            return partialResult;
        }
    }
}
