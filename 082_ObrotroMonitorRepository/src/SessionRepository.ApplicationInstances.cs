/*
 * Builds one sorted, paged list of open application instances, each flattened into an
 * ApplicationInstanceData row. The sort key chooses which tables form the base join, so the sorted
 * column is filled from the start. GetTableJoinResult then adds each further table only when a
 * visible column or a filter refers to it. Per-table filter strings from FormatFilters are applied
 * as Dynamic LINQ predicates, and most source tables are first narrowed by
 * DelegatedAdminHelper.Filter for _delegatedAdminUser. The query is ordered and paged before it
 * runs, and the page is then loaded into memory.
 */
using System.Collections.Generic;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Globalization;
using System.Data;
using System.Linq.Dynamic.Core;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Data.Entity;
using Obrotro.Monitor.Repository.Helpers;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Returns one page of instance rows. sortField and sortOrder are enum names matched
        /// ignoring case, and offset and limit page the sorted result. The result wraps a list that
        /// is already loaded, not a live database query.
        /// </summary>
        public IQueryable<ApplicationInstanceData> GetApplicationInstances(List<FilterData> filters, List<string> visibleColumns, string sortField, string sortOrder,
            int offset, int limit)
        {
            // Enum.Parse with ignoreCase true accepts any casing, such as "username" for UserName,
            // and throws ArgumentException for a name that is not in ApplicationInstanceSortBy. An
            // empty or null sortField falls back to sorting by application name.
            var sortBy = string.IsNullOrEmpty(sortField) ? ApplicationInstanceSortBy.ApplicationName : ((ApplicationInstanceSortBy)Enum.Parse(typeof(ApplicationInstanceSortBy), sortField, true));
            // An explicit None is treated the same as no sort field, so the branches below always
            // receive a real key.
            sortBy = sortBy == ApplicationInstanceSortBy.None ? ApplicationInstanceSortBy.ApplicationName : sortBy;

            // The direction defaults to ascending when none is given, and it is parsed with the
            // same case-insensitive rules as the sort field.
            var sortOrderType = string.IsNullOrEmpty(sortOrder) ? SortOrderType.Asc : (SortOrderType)Enum.Parse(typeof(SortOrderType), sortOrder, true);
            // For end-time sorting the requested direction is inverted. A caller asking for Asc
            // gets a descending order by the end-time column, and Desc gets ascending.
            if (sortBy == ApplicationInstanceSortBy.ApplicationEndTime)
            {
                // A SortOrderType value other than Asc or Desc matches neither case and passes
                // through unchanged.
                switch (sortOrderType)
                {
                    case SortOrderType.Asc:
                        sortOrderType = SortOrderType.Desc;
                        break;
                    case SortOrderType.Desc:
                        sortOrderType = SortOrderType.Asc;
                        break;
                }
            }
            // Produces the Dynamic LINQ ordering text from the enum name and direction. For
            // example, sortField "applicationendtime" with sortOrder "asc" becomes
            // "ApplicationEndTime Desc" after the inversion above.
            string orderByClause = string.Format(CultureInfo.InvariantCulture, "{0} {1}", sortBy, sortOrderType.ToString());

            // Groups the requested columns by source table. Below, only the presence of a table
            // key matters: it decides whether that table has to be joined.
            Dictionary<ObjectType, string> columnsPerTable = FormatColumns(visibleColumns);
            // Groups the filters by source table as predicate strings. These strings are passed
            // straight to the Dynamic LINQ Where overloads on each table's query.
            Dictionary<ObjectType, string> filtersPerTable = FormatFilters(filters);

            // Applications are first limited by DelegatedAdminHelper.Filter for the current
            // delegated admin user, and then by the application filter string if one exists. The
            // instance, session and machine sources below follow the same pattern.
            var applications = filtersPerTable.ContainsKey(ObjectType.Application) ? (DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications).Where(filtersPerTable[ObjectType.Application])) : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Applications);
            var applicationInstances = filtersPerTable.ContainsKey(ObjectType.ApplicationInstance) ? (DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationInstances).Where(filtersPerTable[ObjectType.ApplicationInstance])) : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ApplicationInstances);
            // Only instances without an EndDate are kept, so every row describes an instance that
            // is still open.
            applicationInstances = applicationInstances.Where(x => x.EndDate == null);
            var sessions = filtersPerTable.ContainsKey(ObjectType.Session) ? (DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions).Where(filtersPerTable[ObjectType.Session])) : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions);
            // Sessions are limited to those without an EndDate, so an inner join on sessions drops
            // instances whose session has ended.
            sessions = sessions.Where(x => x.EndDate == null);
            // Users do not go through DelegatedAdminHelper.Filter. Only the user filter string,
            // when present, narrows this source.
            var users = filtersPerTable.ContainsKey(ObjectType.User) ? DatabaseContext.Users.Where(filtersPerTable[ObjectType.User]) : DatabaseContext.Users;
            var machines = filtersPerTable.ContainsKey(ObjectType.Machine) ? (DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines).Where(filtersPerTable[ObjectType.Machine])) : DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines);
            
            // query stays null until one of the branches below assigns it. The branches cover
            // ApplicationName, SessionState, UserName, ApplicationStartTime and
            // ApplicationEndTime.
            IQueryable<ApplicationInstanceData> query = null;


            if (ApplicationInstanceSortBy.ApplicationName == sortBy)
            {
                // The base rows join applications to their open instances only. Session, user,
                // machine, connection and desktop group fields are set to null, false or Unknown
                // here, and the later joins are added only when those tables are needed.
                query  = from app in applications
                          join appInstance in applicationInstances
                          on app.Id equals appInstance.ApplicationId
                          select new ApplicationInstanceData
                          {
                              ApplicationName = app.Name,
                              PublishedName = app.PublishedName,
                              ApplicationType = app.ApplicationType,
                              ApplicationState = app.LifecycleState,
                              ApplicationStartDate = appInstance.StartDate,
                              ApplicationEndDate = appInstance.EndDate,
                              SessionState = (int)Model.Enums.ConnectionState.Unknown,
                              SessionIdleTime = null,
                              Anonymous = false,
                              ClientName = null,
                              ClientAddress = null,
                              ClientVersion = null,
                              Protocol = null,
                              AssociatedUserName = null,
                              AssociatedUserUpn = null,
                              AssociatedUserFullName = null,
                              MachineName = null,
                              DnsName = null,
                              IPAddress = null,
                              AgentVersion = null,
                              OSType = null,
                              DeliveryGroupName = null,
                              SessionSupport = (int)Fma.Monitor.BrokerCodes.SessionSupportCode.Unknown,
                              ApplicationId = app.Id,
                              ApplicationInstanceId = appInstance.Id,
                              SessionKey = appInstance.SessionKey,
                              CurrentConnectionId = null,
                              UserId = null,
                              UserSid = null,
                              MachineId = null,
                              MachineSid = null,
                              DesktopGroupId = null,
                          };

                // The base projection has no UserId, MachineId or CurrentConnectionId, so the
                // Session join is requested whenever any column or filter touches session, user,
                // machine, connection or desktop group data. It is placed before those joins.
                if (columnsPerTable.ContainsKey(ObjectType.User) ||
                columnsPerTable.ContainsKey(ObjectType.Machine) || columnsPerTable.ContainsKey(ObjectType.Connection) || columnsPerTable.ContainsKey(ObjectType.DesktopGroup) ||
                columnsPerTable.ContainsKey(ObjectType.Session) || filtersPerTable.ContainsKey(ObjectType.Session) ||
                filtersPerTable.ContainsKey(ObjectType.User) || filtersPerTable.ContainsKey(ObjectType.Machine) || filtersPerTable.ContainsKey(ObjectType.Connection))
                query = GetTableJoinResult(query, ObjectType.Session, filtersPerTable);

                // The User join comes after the Session join, because the base projection leaves
                // UserId null.
                if (columnsPerTable.ContainsKey(ObjectType.User) || filtersPerTable.ContainsKey(ObjectType.User))
                    query = GetTableJoinResult(query, ObjectType.User, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.Connection) || filtersPerTable.ContainsKey(ObjectType.Connection))
                    query = GetTableJoinResult(query, ObjectType.Connection, filtersPerTable);

                // The Machine join is also requested for a desktop group column. The base rows
                // leave DesktopGroupId null, and in this file that id is only taken from a machine
                // row. For that reason the Machine join precedes the DesktopGroup join.
                if (columnsPerTable.ContainsKey(ObjectType.Machine) || columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.Machine))
                    query = GetTableJoinResult(query, ObjectType.Machine, filtersPerTable);

                // The DesktopGroup join is last, after any Machine join has been added.
                if (columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.DesktopGroup))
                    query = GetTableJoinResult(query, ObjectType.DesktopGroup, filtersPerTable);
            }
            else if (ApplicationInstanceSortBy.SessionState == sortBy)
            {
                // Sorting by session state joins open instances to open sessions and their users
                // with inner joins. An instance is dropped if its session has ended or was
                // filtered out, or if its user fails the user filter. Application fields stay null
                // or Unknown, and MachineSid is read through the session's Machine navigation.
                query = from app in applicationInstances
                            join session in sessions
                            on app.SessionKey equals session.SessionKey
                            join user in users
                            on session.UserId equals user.Id
                            select new ApplicationInstanceData
                            {
                                ApplicationName = null,
                                PublishedName = null,
                                ApplicationType = null,
                                ApplicationState = (int)LifecycleState.Unknown,
                                ApplicationStartDate = app.StartDate,
                                ApplicationEndDate = app.EndDate,
                                SessionState = session.ConnectionState,
                                SessionIdleTime = session.SessionIdleTime,
                                Anonymous = session.IsAnonymous,
                                ClientName = null,
                                ClientAddress = null,
                                ClientVersion = null,
                                Protocol = null,
                                AssociatedUserName = user.UserName,
                                AssociatedUserUpn = user.Upn,
                                AssociatedUserFullName = user.FullName,
                                MachineName = null,
                                DnsName = null,
                                IPAddress = null,
                                AgentVersion = null,
                                OSType = null,
                                DeliveryGroupName = null,
                                SessionSupport = (int)Fma.Monitor.BrokerCodes.SessionSupportCode.Unknown,
                                ApplicationId = app.ApplicationId,
                                ApplicationInstanceId = app.Id,
                                SessionKey = session.SessionKey,
                                CurrentConnectionId = session.CurrentConnectionId,
                                UserId = user.Id,
                                UserSid = user.Sid,
                                MachineId = session.MachineId,
                                MachineSid = session.Machine.Sid,
                                DesktopGroupId = null,
                            };

                // The base rows here carry no application name or type, so the Application join is
                // added for any application column or filter.
                if (columnsPerTable.ContainsKey(ObjectType.Application) || filtersPerTable.ContainsKey(ObjectType.Application))
                    query = GetTableJoinResult(query, ObjectType.Application, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.Connection) || filtersPerTable.ContainsKey(ObjectType.Connection))
                    query = GetTableJoinResult(query, ObjectType.Connection, filtersPerTable);

                // Machine is joined for a machine or desktop group column or a machine filter,
                // ahead of DesktopGroup, because DesktopGroupId is null in the session-state base
                // rows.
                if (columnsPerTable.ContainsKey(ObjectType.Machine) || columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.Machine))
                    query = GetTableJoinResult(query, ObjectType.Machine, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.DesktopGroup))
                    query = GetTableJoinResult(query, ObjectType.DesktopGroup, filtersPerTable);

            }
            else if (ApplicationInstanceSortBy.UserName == sortBy)
            {
                // Sorting by user name joins open instances to open sessions and to the filtered
                // machines. Machine fields and DesktopGroupId are filled from the start, while the
                // user name fields stay null unless the User join below is added. A machine filter
                // therefore removes rows through this inner join rather than through a later
                // Machine join.
                query = from app in applicationInstances
                        join session in sessions
                        on app.SessionKey equals session.SessionKey
                        join machine in machines
                        on session.MachineId equals machine.Id
                        select new ApplicationInstanceData
                        {
                            ApplicationName = null,
                            PublishedName = null,
                            ApplicationType = null,
                            ApplicationState = (int)LifecycleState.Unknown,
                            ApplicationStartDate = app.StartDate,
                            ApplicationEndDate = app.EndDate,
                            SessionState = session.ConnectionState,
                            SessionIdleTime = session.SessionIdleTime,
                            Anonymous = session.IsAnonymous,
                            ClientName = null,
                            ClientAddress = null,
                            ClientVersion = null,
                            Protocol = null,
                            AssociatedUserName = null,
                            AssociatedUserUpn = null,
                            AssociatedUserFullName = null,
                            MachineName = machine.Name,
                            DnsName = machine.DnsName,
                            IPAddress = machine.IPAddress,
                            AgentVersion = machine.AgentVersion,
                            OSType = machine.OSType,
                            DeliveryGroupName = null,
                            SessionSupport = (int)Fma.Monitor.BrokerCodes.SessionSupportCode.Unknown,
                            ApplicationId = app.ApplicationId,
                            ApplicationInstanceId = app.Id,
                            SessionKey = session.SessionKey,
                            CurrentConnectionId = session.CurrentConnectionId,
                            UserId = session.UserId,
                            UserSid = session.User.Sid,
                            MachineId = machine.Id,
                            MachineSid = machine.Sid,
                            DesktopGroupId = machine.DesktopGroupId,
                        };

                // No Machine join appears in this branch, since the base rows already include
                // machine columns and DesktopGroupId.
                if (columnsPerTable.ContainsKey(ObjectType.Application) || filtersPerTable.ContainsKey(ObjectType.Application))
                    query = GetTableJoinResult(query, ObjectType.Application, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.User) || filtersPerTable.ContainsKey(ObjectType.User))
                    query = GetTableJoinResult(query, ObjectType.User, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.Connection) || filtersPerTable.ContainsKey(ObjectType.Connection))
                    query = GetTableJoinResult(query, ObjectType.Connection, filtersPerTable);

                // DesktopGroupId already comes from the joined machine here, so the DesktopGroup
                // join can be added directly.
                if (columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.DesktopGroup))
                    query = GetTableJoinResult(query, ObjectType.DesktopGroup, filtersPerTable);
            }
            else if (ApplicationInstanceSortBy.ApplicationStartTime == sortBy
                || ApplicationInstanceSortBy.ApplicationEndTime == sortBy)
            {
                // Both time sorts use only instances joined to open sessions. UserSid and
                // MachineSid come through the session's navigation properties, and every other
                // table is added by the joins below, based on the requested columns and filters.
                query = applicationInstances.
                        Join(sessions,
                              app => app.SessionKey,
                              session => session.SessionKey,
                              (app, session) => new ApplicationInstanceData
                              {
                                  ApplicationName = null,
                                  PublishedName = null,
                                  ApplicationType = null,
                                  ApplicationState = (int)LifecycleState.Unknown,
                                  ApplicationStartDate = app.StartDate,
                                  ApplicationEndDate = app.EndDate,
                                  SessionState = session.ConnectionState,
                                  SessionIdleTime = session.SessionIdleTime,
                                  Anonymous = session.IsAnonymous,
                                  ClientName = null,
                                  ClientAddress = null,
                                  ClientVersion = null,
                                  Protocol = null,
                                  AssociatedUserName = null,
                                  AssociatedUserUpn = null,
                                  AssociatedUserFullName = null,
                                  MachineName = null,
                                  DnsName = null,
                                  IPAddress = null,
                                  AgentVersion = null,
                                  OSType = null,
                                  DeliveryGroupName = null,
                                  SessionSupport = (int)Fma.Monitor.BrokerCodes.SessionSupportCode.Unknown,
                                  ApplicationId = app.ApplicationId,
                                  ApplicationInstanceId = app.Id,
                                  SessionKey = session.SessionKey,
                                  CurrentConnectionId = session.CurrentConnectionId,
                                  UserId = session.UserId,
                                  UserSid = session.User.Sid,
                                  MachineId = session.MachineId,
                                  MachineSid = session.Machine.Sid,
                                  DesktopGroupId = null,
                              });

                // The joins keep the order Application, User, Connection, Machine and then
                // DesktopGroup, with Machine placed before DesktopGroup for the same
                // DesktopGroupId reason as in the other branches.
                if (columnsPerTable.ContainsKey(ObjectType.Application) || filtersPerTable.ContainsKey(ObjectType.Application))
                    query = GetTableJoinResult(query, ObjectType.Application, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.User) || filtersPerTable.ContainsKey(ObjectType.User))
                    query = GetTableJoinResult(query, ObjectType.User, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.Connection) || filtersPerTable.ContainsKey(ObjectType.Connection))
                    query = GetTableJoinResult(query, ObjectType.Connection, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.Machine) || columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.Machine))
                    query = GetTableJoinResult(query, ObjectType.Machine, filtersPerTable);

                if (columnsPerTable.ContainsKey(ObjectType.DesktopGroup) || filtersPerTable.ContainsKey(ObjectType.DesktopGroup))
                    query = GetTableJoinResult(query, ObjectType.DesktopGroup, filtersPerTable);
            }
            // Ordering happens before paging, so Skip and Take act on the sorted set. For example,
            // offset 20 and limit 10 return rows 21 to 30. The lambda forms of Skip and Take from
            // Entity Framework send offset and limit as query parameters rather than as constants
            // in the SQL.
            query = query.OrderBy(orderByClause).Skip(() => offset).Take(() => limit);
            // ToList runs the SQL and loads the page. Any further operators a caller applies to
            // the returned IQueryable run in memory on those rows, not in the database.
            return query.ToList().AsQueryable();
        }
    }
}
