using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using static Obrotro.Monitor.Repository.Helpers.CasEventSenderHelper;

namespace Obrotro.Monitor.Repository.Helpers
{
    public static class EventUploadHelper
    {
        /// <summary>
        /// Searches for the sessionkey in the sessions and returns the session. Creates a new session if not found
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sessionKey"></param>
        /// <param name="machineSid"></param>
        /// <param name="creationDate"></param>
        /// <returns></returns>
        public static Session FindOrCreateSession(DatabaseContext context, Guid sessionKey, string machineSid, DateTime creationDate)
        {
            // Find checks tracked entities before querying, so a session added earlier in this
            // batch and not yet saved is returned, not duplicated.
            var session = context.Sessions.Find(sessionKey);

            if (session == null)
            {
                session = context.Sessions.Create();
                session.SessionKey = sessionKey;
                session.CreatedDate = creationDate;
                session.ModifiedDate = creationDate;
                session.ConnectionStateChangeDate = creationDate;
                if (!String.IsNullOrEmpty(machineSid))
                {
                    var machine = FindOrCreateMachine(context, machineSid, null, null, creationDate, MachineRole.Vda);
                    session.MachineId = machine.Id;
                }
                session = context.Sessions.Add(session);
            }

            // An existing session saved without a machine gets one as soon as an event carries a
            // machine sid. DetectChanges makes the new MachineId visible to state checks made
            // later in this unit of work.
            if (session.MachineId == null && !String.IsNullOrEmpty(machineSid))
            {
                var machine = FindOrCreateMachine(context, machineSid, null, null, creationDate, MachineRole.Vda);
                session.MachineId = machine.Id;
                // ReSharper disable once PossibleNullReferenceException
                context.ObjectContext.DetectChanges();
            }
            return session;
        }

        /// <summary>
        /// Searches for the usersid in the context, else searches in the db and creates a new user if not found
        /// </summary>
        /// <param name="context"></param>
        /// <param name="userSid"></param>
        /// <returns></returns>
        public static User FindOrCreateUser(DatabaseContext context, string userSid, DateTime creationDate, bool trusted, string userName = null, string fullName = null, string upn = null, string domainName = null)
        {
            // The Local lookup catches users added in this batch and not yet saved. The database
            // query alone would miss them and create a duplicate with the same sid.
            var user = context.Users.Local.FirstOrDefault(u => u.Sid == userSid)
                                      ?? context.Users.FirstOrDefault(u => u.Sid == userSid);
            if (user == null)
            {
                user = context.Users.Create();
                user.Sid = userSid;
                user.UserName = userName;
                user.FullName = fullName;
                user.Upn = upn;
                user.Domain = domainName;
                user.CreatedDate = creationDate;
                user.ModifiedDate = creationDate;
                user = context.Users.Add(user);
            }
            else
            {
                // Trusted input overwrites any differing non-empty value. Untrusted input only
                // fills fields that are still empty. Empty incoming values never clear a stored
                // one in either case.
                if (trusted)
                {
                    // Update the properties
                    if (!string.IsNullOrEmpty(userName) && user.UserName != userName)
                        user.UserName = userName;
                    if (!string.IsNullOrEmpty(fullName) && user.FullName != fullName)
                        user.FullName = fullName;
                    if (!string.IsNullOrEmpty(upn) && user.Upn != upn)
                        user.Upn = upn;
                    if (!string.IsNullOrEmpty(domainName) && user.Domain != domainName)
                        user.Domain = domainName;
                }
                else
                {

                    // Update the properties
                    if (!string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(user.UserName))
                        user.UserName = userName;
                    if (!string.IsNullOrEmpty(fullName) && string.IsNullOrEmpty(user.FullName))
                        user.FullName = fullName;
                    if (!string.IsNullOrEmpty(upn) && string.IsNullOrEmpty(user.Upn))
                        user.Upn = upn;
                    if (!string.IsNullOrEmpty(domainName) && string.IsNullOrEmpty(user.Domain))
                        user.Domain = domainName;
                }
                // DetectChanges must run before the state check, otherwise the property edits
                // above would not show as Modified and ModifiedDate would not move.
                context.ObjectContext.DetectChanges();
                if (context.Entry(user).State == EntityState.Modified)
                {
                    user.ModifiedDate = creationDate;

                }
            }
            return user;
        }

        /// <summary>
        /// Searches for the machinesid in the context, else searches in the db and creates a new machine if not found
        /// </summary>
        /// <param name="context"></param>
        /// <param name="machineSid"></param>
        /// <returns></returns>
        public static Machine FindOrCreateMachine(DatabaseContext context, string machineSid, string machineName = null, Guid? catalogId = null, DateTime eventTime = default(DateTime), MachineRole machineRole = MachineRole.NA)
        {
            // Same two-step lookup as for users, so machines added in this batch but not yet saved
            // are reused.
            var machine = context.Machines.Local.FirstOrDefault(m => m.Sid == machineSid)
                          ?? context.Machines.FirstOrDefault(m => m.Sid == machineSid);

            if (machine == null)
            {
                machine = context.Machines.Create();
                machine.Name = machineName;
                machine.Sid = machineSid;
                machine.Id = Guid.NewGuid();
                machine.CreatedDate = eventTime;
                machine.ModifiedDate = eventTime;
                machine.MachineRole = (int)machineRole;
                // Only VDA machines are linked to a catalog. A new broker starts as Unlicensed.
                if (machineRole == MachineRole.Vda)
                {
                    if (catalogId != null)
                    {
                        machine.CatalogId = catalogId;
                        machine.Catalog = FindOrCreateCatalog(context, catalogId.Value, null, eventTime);
                    }
                }
                else if (machineRole == MachineRole.Broker)
                {
                    machine.LifecycleState = (int)LifecycleState.Unlicensed;
                }
                machine = context.Machines.Add(machine);
                
            }
            else
            {
                // Add name and modified date if missing
                if (string.IsNullOrWhiteSpace(machine.Name) && !string.IsNullOrWhiteSpace(machineName))
                {
                    machine.Name = machineName;
                    machine.ModifiedDate = eventTime;
                }

                // Catalog could be missing for VMs that already happen in Logging Database and have
                // not been added yet to MonitorDatabase  
                if (machine.MachineRole != (int)machineRole)
                {
                    // Machine has both DDC and VDA components set in MachineRole, set it to Vda
                    machine.MachineRole = (int)MachineRole.Vda;
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg(
                        "The machine {0} is probably installed with both DDC and VDA components, set MachineRole to Vda", machine.Name);
                }
                if (machine.MachineRole == (int)MachineRole.Vda)
                {
                    // An existing catalog link is never replaced; a catalog is only filled in when
                    // missing.
                    if (machine.CatalogId == null && catalogId != null)
                    {
                        machine.Catalog = FindOrCreateCatalog(context, catalogId.Value, null, eventTime);
                        machine.CatalogId = catalogId;
                        machine.ModifiedDate = eventTime;

                        // ReSharper disable once PossibleNullReferenceException
                        context.ObjectContext.DetectChanges();
                    }
                }
            }

            return machine;
        }

        /// <summary>
        /// Searches for the catalog in the context, else searches in the db and creates a new catalog if not found
        /// </summary>
        /// <param name="context"></param>
        /// <param name="catalogId"></param>
        /// <returns></returns>
        public static Catalog FindOrCreateCatalog(DatabaseContext context, Guid catalogId, string catalogName = null, DateTime eventTime = default(DateTime))
        {
            var catalog = context.Catalogs.Find(catalogId);
            if (catalog == null)
            {
                catalog = context.Catalogs.Create();
                catalog.Name = catalogName;
                catalog.Id = catalogId;
                catalog.CreatedDate = eventTime;
                catalog.ModifiedDate = eventTime;
                catalog.LifecycleState = (int)LifecycleState.Unlicensed;
                catalog = context.Catalogs.Add(catalog);
                // New catalogs and groups start Unlicensed, and the name may be null until a later
                // event supplies it.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Created new catalog from creation event for catalog id: {0}, name: {1}", catalogId, catalogName);
            }
            else if (string.IsNullOrWhiteSpace(catalog.Name) && !string.IsNullOrWhiteSpace(catalogName))
            {
                // Update missing data 
                catalog.Name = catalogName;
                catalog.ModifiedDate = eventTime;
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Updated existing catalog with incomplete information from creation event for catalog id: {0}, name: {1}", catalogId, catalogName);
            }
            return catalog;
        }

        /// <summary>
        /// Searches for the group in the context, else searches in the db 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public static DesktopGroup FindOrCreateGroup(DatabaseContext context, Guid groupId, string groupName = null, DateTime eventTime = default(DateTime))
        {
            var group = context.DesktopGroups.Find(groupId);
            if (group == null)
            {
                group = context.DesktopGroups.Create();
                group.Name = groupName;
                group.Id = groupId;
                group.CreatedDate = eventTime;
                group.ModifiedDate = eventTime;
                group.LifecycleState = (int)LifecycleState.Unlicensed;
                group = context.DesktopGroups.Add(group);
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Created new group from creation event for group id: {0}, name: {1}", groupId, groupName);

                //Send new event for the newly added group
                if (PerformanceAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    // The event is sent before SaveChanges. If the save fails later, the event has
                    // still gone out.
                    SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupAdded, group);
                }
            }
            else if (string.IsNullOrWhiteSpace(group.Name) && !string.IsNullOrWhiteSpace(groupName))
            {
                // Update missing data 
                group.Name = groupName;
                group.ModifiedDate = eventTime;

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Updated existing group with incomplete information from creation event for group id: {0}, name: {1}", groupId, groupName);

                if (PerformanceAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupAdded, group);
                }

            }

            return group;
        }

        /// <summary>
        /// Searches for the application in the context, else searches in the db 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="applicationId"></param>
        /// <returns></returns>
        public static Application FindOrCreateApplication(DatabaseContext context, Guid applicationId, DateTime eventTime)
        {
            var application = context.Applications.Find(applicationId);
            if (application == null)
            {
                application = context.Applications.Create();
                application.Id = applicationId;
                application.CreatedDate = eventTime;
                application.ModifiedDate = eventTime;
                // Applications found only through events start as Discovered with empty names, not
                // nulls.
                application.LifecycleState = (int)LifecycleState.Discovered;
                application.Name = string.Empty;
                application.PublishedName = string.Empty;
                application = context.Applications.Add(application);
            }

            return application;
        }

        /// <summary>
        /// Check if machine with matching sid exists in db or in local context. Returns null if not found
        /// </summary>
        /// <param name="context"></param>
        /// <param name="machineSid"></param>
        /// <returns></returns>
        public static Machine FindMachine(DatabaseContext context, string machineSid)
        {
            return context.Machines.Local.FirstOrDefault(m => m.Sid == machineSid)
                          ?? context.Machines.FirstOrDefault(m => m.Sid == machineSid);
        }

        /// <summary>
        /// Check if user with matching sid exists in db or in local context. Returns null if not found
        /// </summary>
        /// <param name="context"></param>
        /// <param name="userSid"></param>
        /// <returns></returns>
        public static User FindUser(DatabaseContext context, string userSid)
        {
            return context.Users.Local.FirstOrDefault(u => u.Sid == userSid)
                          ?? context.Users.FirstOrDefault(u => u.Sid == userSid);
        }

        /// <summary>
        /// SingleOrDefault throws if more than one logon metric exists for the session key. Tracked
        /// metrics are searched first, so a metric added earlier in the same batch and not yet
        /// saved is reused.
        /// </summary>
        public static LogOnMetric FindOrCreateLogOnMetric(DatabaseContext context, Guid sessionKey, String machineSid, DateTime creationDate)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Create or search for logon metric with sessionKey: {0}", sessionKey);
            
            //Attempt a search for the KEY
            var logOnMetric = context.LogOnMetrics.Local.FirstOrDefault(l => l.SessionKey == sessionKey)
                              ?? (from l in context.Set<LogOnMetric>()
                where l.SessionKey == sessionKey
                select l).SingleOrDefault();

            // A metric saved without its session is linked to one here, creating the session if
            // needed.
            if (logOnMetric != null && logOnMetric.Session == null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg(
                    "Updating the session for a logon metric without a sessionKey with the value: {0}", sessionKey);
                //Create a session with the key.
                logOnMetric.Session = FindOrCreateSession(context, sessionKey, machineSid, creationDate);
            }

            if (logOnMetric == null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Creating a new LogonMetric with the following sessionKey: {0}", sessionKey);
                logOnMetric = new LogOnMetric
                {
                    SessionKey = sessionKey,
                    UserInitEndDate = DateTime.MinValue,
                    UserInitStartDate = DateTime.MinValue,
                    Session = FindOrCreateSession(context, sessionKey, machineSid, creationDate)
                };
                context.LogOnMetrics.Add(logOnMetric);
            }
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Returning after creating or searching for a LogonMetric");
            return logOnMetric;
        }

        /// <summary>
        /// Updates the ModifiedDate if the entity is being modified.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="instance"></param>
        /// <returns>True if the ModifiedDate property was updated</returns>
        public static bool UpdateModifiedDate<T>(DbContext context, T instance) where T : EntityBase
        {
            // Only entities already in the Modified state are stamped. Added or unchanged entities
            // keep their dates. The stamp is UTC now, not the event time.
            if (context.Entry(instance).State == EntityState.Modified)
            {
                instance.ModifiedDate = DateTime.UtcNow;
                return true;
            }
            return false;
        }

        public static bool EndMachineFaultState(DatabaseContext context, DateTime updatedTime, Machine machine)
        {
            // Returns false and leaves the machine untouched when no open failure log exists.
            var machineFaultState = RetrieveLastMachineFaultState(context, machine.Id);

            var machineEnded = (machineFaultState != null);
            if (machineFaultState != null)
            {
                machineFaultState.FailureEndDate = updatedTime;
                machineFaultState.ModifiedDate = DateTime.UtcNow;

                //MFL must match Machine's current state information so update it too
                machine.FaultState = (int) MachineFaultStateCode.None;
                machine.FailureDate = null;
                machine.ModifiedDate = DateTime.UtcNow;
            }

            return machineEnded;
        }

        public static void StartMachineFaultState(DatabaseContext context, MachineFaultStateCode faultState, DeregistrationReasonCode deregistrationReason, DateTime updatedTime, Machine machine)
        {
            // At most one open failure log is kept per machine. If one is already open, nothing
            // changes, including the fault state and failure date on the machine.
            var machineFaultState = RetrieveLastMachineFaultState(context, machine.Id);
            //Start a new one if there isn't a record without an end time (failure date)
            if (machineFaultState == null)
            {
                machineFaultState = context.MachineFailureLogs.Create();
                machineFaultState.Machine = machine;
                machineFaultState.FailureStartDate = updatedTime;
                machineFaultState.LastDeregisteredCode = (int)deregistrationReason;
                machineFaultState.FaultState = (int)faultState;
                machineFaultState.FailureEndDate = null;
                machineFaultState.ModifiedDate = DateTime.UtcNow;

                //MFL must match Machine's current state information so update it too
                machine.FaultState = (int)faultState;
                machine.FailureDate = updatedTime;
                machine.ModifiedDate = DateTime.UtcNow;

                context.MachineFailureLogs.Add(machineFaultState);
            }
        }

        public static MachineFailureLog RetrieveLastMachineFaultState(DatabaseContext context, Guid machineId)
        {
            //First search, in our context, this minimizes db hits. 
            var lastMachineFaultState =
                context.Set<MachineFailureLog>().Local.OrderByDescending(m => m.CreatedDate)
                    .FirstOrDefault(mfl => mfl.Machine.Id == machineId && !(mfl.FailureEndDate.HasValue));

            if (lastMachineFaultState == null)
            {
                // Falls back to the database only when nothing open is tracked. An open log is one
                // with no FailureEndDate, and the newest by CreatedDate wins.
                lastMachineFaultState = context.MachineFailureLogs.Where(
                        log => log.Machine.Id == machineId && log.FailureEndDate == null)
                    .OrderByDescending(log => log.CreatedDate).AsEnumerable()
                    .FirstOrDefault(log => !log.FailureEndDate.HasValue);
            }

            return lastMachineFaultState;
        }

        public static IEnumerable<T> QuickLocal<T>(this DbSet<T> dbCollection) where T : class
        {
            // The element type is taken from the set's own generic argument so GetLocalEntities
            // can be closed over the same T at run time.
            dynamic entityType = dbCollection.GetType().GetGenericArguments()[0];
            dynamic internalSet =
                dbCollection.GetType().GetField("_internalSet", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(dbCollection);
            dynamic internalContext = internalSet.GetType().GetProperty("InternalContext").GetValue(internalSet, null);
            // Reaches Entity Framework internals by reflection (the non-public _internalSet field,
            // then InternalContext.GetLocalEntities) to list tracked entities without the change
            // detection that DbSet.Local runs. It throws if those internal members are not found
            // under these names.
            return (IEnumerable<T>)internalContext.GetType()
                .GetMethod("GetLocalEntities")
                .MakeGenericMethod(entityType)
                .Invoke(internalContext, null);
        }

        /// <summary>
        /// This simply creates a connection record if one with the same session key is not already loaded.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sessionKey"></param>
        /// <param name="machineSid"></param>
        /// <param name="creationDate"></param>
        /// <param name="filter">
        /// if the filter is to be applied, if a null value sent, then a new connection would
        /// get created irrespective of the previous connection
        /// </param>
        /// <returns></returns>
        public static Connection FindOrCreateConnection(DatabaseContext context, Guid sessionKey, String machineSid, DateTime creationDate, Func<Connection, bool> filter)
        {
            var session = FindOrCreateSession(context, sessionKey, machineSid, creationDate);
            return FindOrCreateConnection(context, session, creationDate, filter);
        }

        /// <summary>
        /// This simply creates a connection record if one with the same session key is not already loaded.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="session"></param>
        /// <param name="creationDate"></param>
        /// <param name="filter">if the filter is to be applied, if a null value sent, then a new connection would
        /// get created irrespective of the previous connection</param>
        /// <returns></returns>
        public static Connection FindOrCreateConnection(DatabaseContext context, Session session, DateTime creationDate, Func<Connection, bool> filter)
        {
            Connection connection = null;
            // Connections is created when it is null so the filter and Any checks below work on
            // sessions that have no loaded collection.
            if (session.Connections == null)
                session.Connections = new List<Connection>();
            if (filter != null)
                connection = session.Connections.OrderByDescending(sd => sd.Id).FirstOrDefault(filter);
            if (connection == null)
            {
                connection = context.Connections.Create();
                connection.Session = session;
                connection.CreatedDate = creationDate;

                //The connection is deemed as a reconnect if connection count is more than one
                if (session.Connections.Any()) connection.IsReconnect = true;
                connection = context.Connections.Add(connection);
                // The connection is also added to session.Connections so that later calls in the
                // same batch see it in the reconnect check and the filter.
                session.Connections.Add(connection);
            }
            return connection;
        }
    }
}
