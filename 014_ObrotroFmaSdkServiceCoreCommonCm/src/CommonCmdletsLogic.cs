/*
 * Implements the shared cmdlet operations behind an SDK service: setting and removing task and
 * service metadata, workflow-control defaults, data store connection management, registration
 * state and service group membership. Most changing operations come in pairs, where a StartLogging
 * method flattens the arguments into a LowLevelOperationInfo, stamps caller SID, admin type and
 * client IP and opens a logging scope, and the operation method then appends
 * OperationDetailInfoBase entries to the list it is given. InitializeCommonCmdlets must run first,
 * because it fills every dependency field the other methods read. It also hooks the DAL start and
 * stop events, which create and dispose a timer that keeps the configuration service locations
 * stored in the database in line with what the inter-service manager reports. Get operations flow
 * through InternalCommonGet to the DAL and then through a base and a derived post-processing hook.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using Obrotro.ConfigurationLogging.Client;
    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.Dal.Probe;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.Filtering;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.Registration;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Functional;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Principal;
    using System.ServiceModel.Configuration;
    using static Obrotro.Fma.Sdk.Platform.Abstractions;
    using ITimer = Obrotro.Fenvavel.FenvavelUtilities.ITimer;

    /// <summary>
    /// Derived services must supply TestDatabaseAccess and may override the virtual hooks for
    /// workflow control, get post-processing, capabilities and the registration flag. Every
    /// instance field below stays null until one of the InitializeCommonCmdlets overloads has run,
    /// so calling any DAL- or ISM-backed member before that fails.
    /// </summary>
    public abstract class CommonCmdletsLogic : ITaskLogic, ICommonCmdletsLogic, ICommonGetLogic, IDataStoreLogic, IMultipleDataStoreLogic, IManagementLogic, IRegistrationLogic, IRegistrationLogicBase, IConfigurationDataLogic
    {
        /// <summary>
        /// Source of WcfEndpoints, SchemaDefinitions and ServiceInstanceName; resolved from
        /// TypeResolver during initialization.
        /// </summary>
        private IConstants constants;
        /// <summary>
        /// The cmdlet logger taken from the resolved ILoggerStore; used for all trace output in
        /// this class.
        /// </summary>
        private IFmaLog log;
        /// <summary>
        /// Event log used only to raise the SetDBConnection error event when configuration logging
        /// fails.
        /// </summary>
        private IEventLog events;
        /// <summary>
        /// Supplies LogicalMachineName for the task-transfer trace messages.
        /// </summary>
        private IActiveDirectory ad;
        /// <summary>
        /// Data access wrapper behind every metadata, status, registration and get call; its
        /// start/stop events drive the location timer.
        /// </summary>
        private IDalWrapper dal;
        /// <summary>
        /// Inter-service manager: service discovery, trust checks, zone lookups and the
        /// configuration service group uid.
        /// </summary>
        private IInterServiceManager ism;
        /// <summary>
        /// Delegated admin provider: permission demands and the admin type recorded with each
        /// logged operation.
        /// </summary>
        private IDelegatedAdminProvider admin;
        /// <summary>
        /// Configuration logging provider that opens the scopes returned by the StartLogging
        /// methods.
        /// </summary>
        private IConfigurationLoggingProvider logging;
        /// <summary>
        /// Maps a contract type's full name to that type and its endpoint string, built from
        /// constants.WcfEndpoints at initialization.
        /// </summary>
        private IDictionary<string, Tuple<System.Type, string>> contracts;
        /// <summary>
        /// Produces database schema scripts and answers SDK schema feature checks for capability
        /// reporting.
        /// </summary>
        private ISchemaProvider schemaProvider;
        /// <summary>
        /// Indexed by data store name and enumerable over connections; its Connections dictionary
        /// holds the non-site stores.
        /// </summary>
        private SiteDataStoreConnection siteConnection;
        /// <summary>
        /// Periodic reconciliation timer; non-null only between a DalStarted event and the
        /// following DalStopped event.
        /// </summary>
        private ITimer configServiceLocationUpdateTimer;

        /// <summary>
        /// Derived services decide how database access is tested; nothing in this class calls it.
        /// </summary>
        public abstract ReturnRecord TestDatabaseAccess();

        /// <summary>
        /// It can be used to check if the underlying
        /// Database has support for the Galahad functionality.
        /// </summary>
        public static bool DatabaseHasTaskWorkflowActivitySplit()
        {
            // Reads the static SchemaInfo.Features set, so no instance or initialization is
            // needed; GetRegistrationState applies the same check.
            return SchemaInfo.Features.Contains(SchemaProvider.GalahadGuid);
        }

        public static bool DatabaseHasTP28872FineGrainedReporting()
        {
            // Same static feature-set lookup as above, against a different feature guid.
            return SchemaInfo.Features.Contains(SchemaProvider.TP28872FineGrainedReportingGuid);
        }

        #region implementation of SetTaskMetadata

        public ILowLevelOperationScope StartLoggingSetTaskMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, bool allowUpdate, Guid? loggingId)
        {
            // Each object id becomes its own logged parameter keyed by position; two ids give keys
            // "objectIds[0]" and "objectIds[1]". A null array makes Select throw
            // ArgumentNullException before any logging starts.
            Dictionary<string, object> objectIdParameters = objectIds.Select((x, i) => new { Item = x, Index = i }).ToDictionary(x => $"objectIds[{x.Index}]", x => (object)x.Item);
            // Property keys are wrapped as "properties[<key>]"; a property named Owner becomes
            // "properties[Owner]" with its value as the parameter value.
            Dictionary<string, object> propertyParameters = properties.ToDictionary(x => "properties[" + x.Key + "]", x => (object)x.Value);
            var otherParameters = new Dictionary<string, object>
            {
                { "objectName", objectName },
                { "allowUpdate", allowUpdate }
            };
            // Flattens the three dictionaries into one. ToDictionary throws on duplicate keys, but
            // the "objectIds[" and "properties[" prefixes keep generated keys apart from the plain
            // names objectName and allowUpdate.
            var parameters = new[] { objectIdParameters, propertyParameters, otherParameters }.SelectMany(dict => dict).ToDictionary(pair => pair.Key, pair => pair.Value);

            // Text is a delegate, so the resource string is only fetched when the logger evaluates
            // it.
            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.SetTaskMetadata,
                Parameters = parameters,
                TargetTypes = new[] { "Task" },
            };
            // Must run before the scope starts so caller id, admin type and client IP are part of
            // what gets logged.
            SetLowLevelOperationCallerInfo(llop);
            // The returned scope is how the caller later records details and the outcome;
            // SetDBConnection shows the full sequence of those calls.
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Writes every property onto every object id, returning on the first failure. Writes
        /// already made for earlier pairs are not undone, so with two ids and three properties a
        /// failure on the fifth call leaves four values stored.
        /// </summary>
        public ReturnRecord SetTaskMetadata(IList<OperationDetailInfoBase> loggingDetails, Guid[] objectIds, string objectName, Dictionary<string, string> properties, bool allowUpdate, out Dictionary<string, string> results)
        {
            // Created up front so the out value is non-null on every return path. It keeps only
            // the last written value per key, so with several object ids the last id's value wins.
            results = new Dictionary<string, string>();

            // An empty objectIds array or empty properties dictionary makes no DAL calls and falls
            // through to NoError.
            foreach (Guid objectId in objectIds)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    Metadata oldMetadata;
                    Metadata newMetadata;
                    var key = pair.Key;
                    var value = pair.Value;
                    // The DAL reports two things: a ReturnRecord for a call-level failure and a
                    // SqlReturnCode for the statement outcome. The record is checked first and,
                    // when set, is returned unchanged.
                    var sqlResult = this.dal.TaskSetMetadata(out var retRecord, objectId, objectName, key, value, allowUpdate, out oldMetadata, out newMetadata);
                    if (retRecord != null)
                    {
                        this.log.TraceErr("Failed to set metadata '{0}' to Task on object '{1}/{2}' error: {3}", new object[] { key, objectId, objectName, retRecord.ReturnValue });
                        return retRecord;
                    }
                    // ElementNotFound maps to ObjectNotFound, AlreadyExist to AlreadyExists, and
                    // any code other than Success to DatabaseOperationFailed; each of these stops
                    // the whole loop.
                    switch (sqlResult)
                    {
                        case SqlReturnCode.ElementNotFound:
                            this.log.TraceErr<string, Guid, string>("Failed to set metadata '{0}' to Task on object '{1}/{2}' error: could not locate object", key, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.ObjectNotFound, new string[0]);

                        case SqlReturnCode.AlreadyExist:
                            this.log.TraceErr<string, Guid, string>("Failed to add metadata '{0}' to Task on object '{1}/{2}' error: metadata already exists", key, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.AlreadyExists, new string[0]);

                        case SqlReturnCode.Success:
                            // Both old and new values must come back for a detail and a results
                            // entry to be produced; a success with either missing still continues
                            // the loop but leaves no trace.
                            if ((oldMetadata != null) && (newMetadata != null))
                            {
                                // Names the changed property in the same "MetadataMap[<key>]" form
                                // used for every metadata detail in this class.
                                string propertyName = "MetadataMap[" + key + "]";
                                loggingDetails.Add(new OperationDetailPropertyChangeInfo
                                {
                                    Text = () => Logging.Resources.SetOperationDetails("SetTaskMetadata", propertyName, oldMetadata.Value, newMetadata.Value),
                                    PropertyName = propertyName,
                                    PreviousValue = oldMetadata.Value,
                                    NewValue = newMetadata.Value,
                                    TargetObjectType = "Task",
                                    TargetObjectUid = objectId.ToString(),
                                    TargetObjectName = objectName,
                                    IsSuccessful = true
                                });
                                // Overwrites any value recorded for the same key by an earlier
                                // object id.
                                results[key] = newMetadata.Value;
                            }
                            break;

                        default:
                            this.log.TraceErr<string, Guid, string>("Failed to set metadata '{0}' to Task on object '{1}/{2}' error: database error", key, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.DatabaseOperationFailed, new string[0]);
                    }
                }
            }

            // Reached only after every id/property pair succeeded.
            return ReturnRecord.CreateRecord(ReturnCode.NoError, new string[0]);
        }

        #endregion

        #region implementation of RemoveTaskMetadata

        /// <summary>
        /// Same parameter flattening as StartLoggingSetTaskMetadata, without allowUpdate; the
        /// property values are logged even though removal only uses the keys.
        /// </summary>
        public ILowLevelOperationScope StartLoggingRemoveTaskMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, Guid? loggingId)
        {
            Dictionary<string, object> objectIdParameters = objectIds.Select((x, i) => new { Item = x, Index = i }).ToDictionary(x => $"objectIds[{x.Index}]", x => (object)x.Item);
            Dictionary<string, object> propertyParameters = properties.ToDictionary(x => "properties[" + x.Key + "]", x => (object)x.Value);
            var otherParameters = new Dictionary<string, object> {{ "objectName", objectName }};
            var parameters = new[] { objectIdParameters, propertyParameters, otherParameters }.SelectMany(dict => dict).ToDictionary(pair => pair.Key, pair => pair.Value);

            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.RemoveTaskMetadata,
                Parameters = parameters,
                TargetTypes = new[] { "Task" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Removes each property key from each object id, returning on the first failure; values
        /// already removed stay removed. Only the keys of properties are used.
        /// </summary>
        public ReturnRecord RemoveTaskMetadata(IList<OperationDetailInfoBase> loggingDetails, Guid[] objectIds, string objectName, Dictionary<string, string> properties)
        {
            foreach (Guid objectId in objectIds)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    Metadata oldMetadata;
                    string name = pair.Key;
                    // Same two-channel result as the set path: a non-null retRecord wins over the
                    // SQL code.
                    SqlReturnCode sqlResult = this.dal.TaskRemoveMetadata(out var retRecord, objectId, objectName, name, out oldMetadata);
                    if (retRecord != null)
                    {
                        this.log.TraceErr("Failed to remove metadata '{0}' from Task on object '{1}/{2}' error: {3}", new object[] { name, objectId, objectName, retRecord.ReturnValue });
                        return retRecord;
                    }
                    // Removal has no AlreadyExist case, so every code other than ElementNotFound
                    // and Success becomes DatabaseOperationFailed.
                    switch (sqlResult)
                    {
                        case SqlReturnCode.ElementNotFound:
                            this.log.TraceErr<string, Guid, string>("Failed to remove metadata '{0}' from Task on object '{1}/{2}' error: could not locate object", name, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.ObjectNotFound, new string[0]);

                        case SqlReturnCode.Success:
                            // A detail is added only when the DAL returns the removed value; a
                            // success without it is silent but still counts.
                            if (oldMetadata != null)
                            {
                                loggingDetails.Add(new OperationDetailActionInfo
                                {
                                    Text = () => Logging.Resources.RemoveOperationDetails("RemoveTaskMetadata", "MetadataMap[" + name + "]", oldMetadata.Value),
                                    TargetObjectType = "Task",
                                    TargetObjectUid = objectId.ToString(),
                                    TargetObjectName = objectName,
                                    IsSuccessful = true
                                });
                            }
                            break;

                        default:
                            this.log.TraceErr<string, Guid, string>("Failed to remove metadata from Task on object '{1}/{2}' error: database error", name, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.DatabaseOperationFailed, new string[0]);
                    }
                }
            }

            // Empty inputs also end here with NoError.
            return ReturnRecord.CreateRecord(ReturnCode.NoError, new string[0]);
        }

        #endregion

        /// <summary>
        /// Default for services without workflow control: reports a finished, unsuccessful workflow
        /// together with WorkflowControlNotSupported, so callers see a terminal state rather than
        /// one still running.
        /// </summary>
        virtual public ReturnRecord GetWorkflowStatus(Guid task, out bool isComplete, out bool wasSuccess)
        {
            isComplete = true;
            wasSuccess = false;
            return ReturnRecord.CreateRecord(ReturnCode.WorkflowControlNotSupported);
        }

        /// <summary>
        /// Logs the stop request with the task id as its only parameter; the base StopWorkflow
        /// still reports it as not supported.
        /// </summary>
        public ILowLevelOperationScope StartLoggingStopWorkflow(Guid task, Guid? loggingId)
        {
            var dict = new Dictionary<string, object> {{ "task", task }};
            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.StopWorkflow,
                Parameters = dict,
                TargetTypes = new[] { "Task" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Base behaviour only reports WorkflowControlNotSupported; derived services override it to
        /// really stop a workflow.
        /// </summary>
        virtual public ReturnRecord StopWorkflow(IList<OperationDetailInfoBase> loggingDetails, Guid task)
        {
            // The MethodLogger scope wraps the call by name, even though the base body only builds
            // a record.
            using (var method = new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(StopWorkflow)))
            {
                return ReturnRecord.CreateRecord(ReturnCode.WorkflowControlNotSupported);
            }
        }

        public ILowLevelOperationScope StartLoggingClearWorkflow(Guid task, Guid? loggingId)
        {
            var dict = new Dictionary<string, object> {{ "task", task }};
            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.ClearWorkflow,
                Parameters = dict,
                TargetTypes = new[] { "Task" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Base answer for services without workflow control; overrides perform the clear.
        /// </summary>
        virtual public ReturnRecord ClearWorkflow(IList<OperationDetailInfoBase> loggingDetails, Guid task)
        {
            return ReturnRecord.CreateRecord(ReturnCode.WorkflowControlNotSupported);
        }

        public ILowLevelOperationScope StartLoggingSwitchWorkflows(string host, Guid? loggingId)
        {
            var dict = new Dictionary<string, object> {{ "host", host }};
            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.SwitchWorkflows,
                Parameters = dict,
                TargetTypes = new[] { "Task" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Base answer for services without workflow control; host is not used here.
        /// </summary>
        virtual public ReturnRecord SwitchWorkflows(IList<OperationDetailInfoBase> loggingDetails, string host)
        {
            return ReturnRecord.CreateRecord(ReturnCode.WorkflowControlNotSupported);
        }

        /// <summary>
        /// Overridable trace hook; both branches include this machine's logical name from the AD
        /// helper so the log shows where the task landed.
        /// </summary>
        protected virtual void LogTaskTransfer(Guid task, bool success)
        {
            if (success)
            {
                this.log.TraceMsg("Successfully transferred the task {0} to this host {1}", task, this.ad.LogicalMachineName);
            }
            else
            {
                this.log.TraceErr("Failed to transfer the task {0} to this host {1}", task, this.ad.LogicalMachineName);
            }
        }

        /// <summary>
        /// Empty hook, with AtClearTask, for derived workflow implementations; the base class never
        /// calls either.
        /// </summary>
        protected virtual void AtStopTask(Guid task)
        {
        }

        protected virtual void AtClearTask(Guid task)
        {
        }

        /// <summary>
        /// Default permits every switch; overrides can veto a task.
        /// </summary>
        protected virtual bool PermitWorkflowSwitch(Guid task)
        {
            return true;
        }

        /// <summary>
        /// Left carries the failure, Right the task kind string read from the task-level state.
        /// </summary>
        protected Either<ReturnRecord, string> FindTaskKind(Guid task)
        {
            // Only the task kind is kept; the second out value is discarded.
            SqlReturnCode sqlResult = this.dal.TaskGetTaskLevelState(out var retRecord, task, out var taskKind, out _);
            if (retRecord != null)
            {
                return Either<ReturnRecord, string>.CreateLeft(retRecord);
            }

            // Any non-success code, including a missing task, becomes NoSuchFailedExecution with
            // the task id added as a format item for the message.
            if (sqlResult != SqlReturnCode.Success)
            {
                var errRecord = ReturnRecord.CreateRecord(ReturnCode.NoSuchFailedExecution);
                errRecord.FormatItems.Add(task.ToString());
                return Either<ReturnRecord, string>.CreateLeft(errRecord);
            }
            return Either<ReturnRecord, string>.CreateRight(taskKind);
        }

        /// <summary>
        /// Loads one task through the generic get path with unrestricted scopes, so no permission
        /// demand is made here; the caller must have done any authorization already.
        /// </summary>
        protected Either<ReturnRecord, Task> GetTaskData(Guid task)
        {
            var parameters = new Dictionary<string, object>
            {
                { "TaskId", task },
            };
            // Filters by TaskId, skipping none and taking at most 250 rows, with no total count
            // requested.
            var res = this.InternalGet(nameof(FactoryGet.GetTask), parameters, 0, 250, false, out var _, out var records);
            if (!res.IsSuccess)
            {
                return Either<ReturnRecord, Task>.CreateLeft(res);
            }

            // A null record array is treated as empty, so a missing task gives Right(null) rather
            // than Left; callers must check the value for null.
            return Either<ReturnRecord, Task>.CreateRight((records ?? new object[0]).OfType<Task>().FirstOrDefault());
        }

        /// <summary>
        /// Production overload: pulls the DAL, ISM, delegated admin and configuration logging
        /// providers from their TypeResolver singletons.
        /// </summary>
        protected void InitializeCommonCmdlets(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider)
        {
            this.InitializeCommonCmdlets(siteConnection, schemaProvider,
                                          TypeResolver<IDalWrapper>.Instance,
                                          TypeResolver<IInterServiceManager>.Instance,
                                          TypeResolver<IDelegatedAdminProvider>.Instance,
                                          TypeResolver<IConfigurationLoggingProvider>.Instance);
        }

        /// <summary>
        /// Overload that lets the four main dependencies be passed in; the constants, logger, event
        /// log and AD helper are still resolved from TypeResolver.
        /// </summary>
        protected void InitializeCommonCmdlets(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider,
                                               IDalWrapper inDal, IInterServiceManager inIsm,
                                               IDelegatedAdminProvider inDA, IConfigurationLoggingProvider inCL)
        {
            this.constants = TypeResolver<IConstants>.Instance;
            // The logger is the Cmdlet member of the logger store, not a separate resolved log.
            this.log = TypeResolver<ILoggerStore>.Instance.Cmdlet;
            this.events = TypeResolver<IEventLog>.Instance;
            this.ad = TypeResolver<IActiveDirectory>.Instance;
            this.dal = inDal;
            this.ism = inIsm;
            this.admin = inDA;
            this.logging = inCL;
            this.siteConnection = siteConnection;
            this.schemaProvider = schemaProvider;

            // Each endpoint key is a contract type whose value is its endpoint string.
            IDictionary<System.Type, string> endpoints = this.constants.WcfEndpoints;
            this.contracts = new Dictionary<string, Tuple<System.Type, string>>();
            // Iter runs the assignment for each key; a later key with the same full name would
            // overwrite an earlier one.
            endpoints.Keys.Iter(x => this.contracts[x.FullName] = Tuple.Create(x, endpoints[x]));

            // Each call to this method attaches another pair of handlers, so initializing twice
            // would run the timer create and dispose logic twice per DAL event.
            this.dal.DalStarted += (s, e) => this.CreateServiceLocationUpdateTimer();
            this.dal.DalStopped += (s, e) => this.DisposeServiceLocationUpdateTimer();
        }

        /// <summary>
        /// Execute a method and provide appropriate exception handling.
        /// </summary>
        /// <typeparam name="T">The type of the return value</typeparam>
        /// <param name="name">The name of the method.</param>
        /// <param name="operation">The code to execute.</param>
        protected T Delegation<T>(string name, Func<T> operation)
        {
            // Every Delegation call runs inside a MethodLogger scope named by the caller-supplied
            // string.
            using (var method = new MethodLogger(name))
            {
                try
                {
                    return operation();
                }
                catch (Exception e)
                {
                    // Logs the full exception text under the given name, then rethrows with throw;
                    // so the original stack trace is kept; no ReturnRecord is produced here.
                    this.log.TraceErr("{0} : {1}", name, e.ToString());
                    throw;
                }
            }
        }
        /// <summary>
        /// Reads the ClientIP header from the given namespace; an exception from this read is
        /// caught by ResolveClientIPAddress.
        /// </summary>
        private static string ReadClientIPHeader(IFmaLog log = null)
        {
            return WcfHelper.ReadHeader("ClientIP", "http://obrotro.poshsdk.namespace/", null, log);
        }

        /// <summary>
        /// CallerMemberName captures the public method that called this one, such as
        /// StartLoggingSetTaskMetadata, and it is passed on explicitly so the helpers' traces show
        /// that name. The order matters: the admin type step reads the token error left by the
        /// caller-id step, and the IP step reads the admin type.
        /// </summary>
        public void SetLowLevelOperationCallerInfo(LowLevelOperationInfo llop, [CallerMemberName] string callerName = "")
        {
            SetLowLevelOperationCallerId(llop, callerName);
            SetLowLevelOperationAdminType(llop, callerName);
            SetLowLevelOperationClientIPAddress(llop, callerName);
        }

        /// <summary>
        /// Sets CallerId and InvalidBearerTokenMessage together; SetDBConnection calls this
        /// directly to keep the admin type it chose.
        /// </summary>
        private void SetLowLevelOperationCallerId(LowLevelOperationInfo llop, [CallerMemberName] string callerName = "")
        {
            // The message is null when the SID lookup raised no exception; a non-empty message
            // marks an invalid bearer token for the later steps.
            llop.CallerId = this.ResolveCallerId(out string error, callerName);
            llop.InvalidBearerTokenMessage = error;
        }

        /// <summary>
        /// Never throws: an invalid token or any lookup exception leaves AdminType at 0.
        /// </summary>
        protected virtual void SetLowLevelOperationAdminType(LowLevelOperationInfo llop, [CallerMemberName] string callerName = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(llop.InvalidBearerTokenMessage))
                {
                    // This is the cmdlet caller, and we DO NOT want to log operation against this caller
                    this.log.TraceMsg("{0}() -> SetLowLevelOperationAdminType(): invalid bearer token", callerName);
                    llop.AdminType = 0;
                    return;
                }

                // With a bearer token present the admin type comes from the token; without one it
                // comes from the current user.
                string bearerToken = WcfHelper.ReadBearerTokenHeader(this.log);
                llop.AdminType = string.IsNullOrEmpty(bearerToken)
                                    ? this.admin.GetUserAdminType()
                                    : this.admin.GetUserAdminTypeWithBearerToken(bearerToken);
            }
            catch (Exception x)
            {
                this.log.TraceMsg("{0}() -> SetLowLevelOperationAdminType(): couldn't get user admin type: {1}",
                    callerName, x);
                // Any exception from reading the header or querying the provider is traced rather
                // than passed on to the logging operation.
                llop.AdminType = 0;
            }
        }

        /// <summary>
        /// Relies on AdminType being set already, because the resolved IP depends on it.
        /// </summary>
        private void SetLowLevelOperationClientIPAddress(LowLevelOperationInfo llop, [CallerMemberName] string callerName = "")
        {
            llop.ClientIPAddress = this.ResolveClientIPAddress(llop.AdminType, callerName);
        }

        /// <summary>
        /// Returns the caller SID and passes any exception message out instead of throwing.
        /// </summary>
        protected string ResolveCallerId(out string errorMessage, string callerName)
        {
            string sid = WcfHelper.GetCallerSidWithException(out Exception exception);
            // Only the exception message is kept; the exception itself is dropped.
            errorMessage = exception != null ? exception.Message : null;
            this.log.TraceMsg("{0}() -> ResolveCallerId() = {1}", callerName, sid);
            return sid;
        }

        /// <summary>
        /// Chooses the IP recorded for an operation. A non-empty ClientIP header wins as is.
        /// Otherwise the transport caller address is used: if it equals a site address it is
        /// returned only when adminType is 0, and an address from outside the site is returned
        /// unchanged. Header read failures, a missing site list and an unparsable address all give
        /// an empty string.
        /// </summary>
        public string ResolveClientIPAddress(int adminType, string callerName)
        {
            string remoteMachineIP;
            try
            {
                // The header wins over the transport address when it is present and non-empty.
                remoteMachineIP = ReadClientIPHeader(this.log);
            }
            catch (Exception x)
            {
                this.log.TraceMsg("{0}() -> ResolveClientIPAddress(): failed to get client machine IP: {1}", callerName, x);
                return string.Empty;
            }

            // Only with no header value does the method check whether the call came from a machine
            // in the site.
            if (string.IsNullOrEmpty(remoteMachineIP))
            {
                // A null list means the ISM cannot yet name all site addresses, so no IP is
                // recorded rather than a possibly wrong one.
                IEnumerable<System.Net.IPAddress> siteIPs = this.GetSiteIPAddresses();
                if (siteIPs == null)
                {
                    this.log.TraceMsg("{0}() -> ResolveClientIPAddress(): site IP address list is incomplete.", callerName);
                    return string.Empty;
                }
                // Falls back to the address of the connected caller as seen by the transport.
                remoteMachineIP = WcfHelper.GetCallerIPAddress();
                if (System.Net.IPAddress.TryParse(remoteMachineIP, out System.Net.IPAddress remoteMachineIPAddress))
                {
                    var remoteMachineIPBytes = remoteMachineIPAddress.GetAddressBytes();
                    // Compares raw address bytes, so differences in the string form of the same
                    // address do not matter.
                    if (siteIPs.Any(ip => remoteMachineIPBytes.SequenceEqual(ip.GetAddressBytes())))
                    {
                        // A site machine's own address is recorded only for admin type 0; any
                        // non-zero admin type gives an empty string.
                        return adminType != 0 ? string.Empty : remoteMachineIP;
                    }
                }
                else
                {
                    this.log.TraceErr("Could not parse {0} as IP address.", remoteMachineIP);
                    return string.Empty;
                }
            }

            // Reached for a header value or for a parsed caller address outside the site list.
            return remoteMachineIP;
        }

        /// <summary>
        /// Thin accessor over the ISM's site address list; may return null.
        /// </summary>
        private IEnumerable<System.Net.IPAddress> GetSiteIPAddresses()
        {
            return this.ism.SiteIPAddresses;
        }

        /// <summary>
        /// Entry point for generic get cmdlets. It folds "$"-prefixed variables and the property
        /// list into the arguments, demands permission through CommonGetScopes, then runs
        /// InternalCommonGet. A non-null arguments dictionary passed in is changed in place.
        /// </summary>
        public ReturnRecord CommonGet(string operationName, IDictionary<string, object> arguments,
                                      IDictionary<string, object> variables, string[] propertyList,
                                      int skip, int maximumResultCount, bool returnTotalAvailableResultCount,
                                      out int totalAvailableResultCount, out object[] records)
        {
            // Null or empty variables leave arguments untouched, so it may still be null when
            // passed down.
            if ((variables != null) && (variables.Count > 0))
            {
                arguments = arguments ?? new Dictionary<string, object>();
                // Only keys starting with "$" (ordinal match) are copied, overwriting same-named
                // arguments; {"$x":1, "y":2} adds "$x" only.
                variables.Where(x => x.Key.StartsWith("$", StringComparison.Ordinal)).ToList()
                         .ForEach(kvp => arguments[kvp.Key] = kvp.Value);
            }
            // A non-empty property list is passed under the "Property" argument, replacing any
            // existing value there.
            if ((propertyList != null) && (propertyList.Length > 0))
            {
                arguments = arguments ?? new Dictionary<string, object>();
                arguments["Property"] = propertyList;
            }

            // The permission demand happens here, before any DAL call, and may throw.
            OperationScopes operationScopes = this.CommonGetScopes(operationName);

            return this.InternalCommonGet(operationName, arguments, operationScopes,
                                          skip, maximumResultCount, returnTotalAvailableResultCount,
                                          out totalAvailableResultCount, out records);
        }

        /// <summary>
        /// Internal callers bypass CommonGetScopes, so there is no permission demand and no scope
        /// filtering.
        /// </summary>
        protected ReturnRecord InternalGet(string operationName, IDictionary<string, object> arguments,
                                           int skip, int maximumResultCount, bool returnTotalAvailableResultCount,
                                           out int totalAvailableResultCount, out object[] records)
        {
            return this.InternalCommonGet(operationName, arguments, OperationScopes.UnrestrictedAccess(),
                                          skip, maximumResultCount, returnTotalAvailableResultCount,
                                          out totalAvailableResultCount, out records);
        }

        /// <summary>
        /// Derives the operation from the type name, so T = Service queries "GetService"; skip 0
        /// and int.MaxValue rows fetch everything.
        /// </summary>
        protected ReturnRecord InternalGetAll<T>(out T[] objects)
        {
            // The total-count out value is discarded.
            var ret = this.InternalGet("Get" + typeof(T).Name, null, 0, int.MaxValue, false, out var _,
                                        out var records);
            // objects is null on failure or when the DAL returned no array; Cast throws if any
            // record is not a T.
            objects = ret.IsSuccess && records != null ? records.Cast<T>().ToArray() : null;
            return ret;
        }

        /// <summary>
        /// Default demands the operation permission and then grants unrestricted scopes; overrides
        /// can return narrower scopes.
        /// </summary>
        protected virtual OperationScopes CommonGetScopes(string operationName)
        {
            this.admin.DemandPermission(operationName);
            return OperationScopes.UnrestrictedAccess();
        }

        /// <summary>
        /// Derived hook that runs after PostProcessGetBaseResults on every successful get with
        /// records.
        /// </summary>
        protected virtual object[] PostProcessGetResults(string operationName, object[] records)
        {
            return records;
        }

        /// <summary>
        /// Base post-processing applied to every get: only "GetService" (any casing) is changed,
        /// the rest pass through.
        /// </summary>
        protected virtual object[] PostProcessGetBaseResults(string operationName, object[] records)
        {
            // The case-insensitive match lets any casing of the operation name trigger the service
            // enrichment.
            if (operationName.Equals(nameof(FactoryGet.GetService), StringComparison.OrdinalIgnoreCase))
            {
                // The foreach casts each record to Service, so a non-Service record in this result
                // would throw InvalidCastException.
                foreach (Service service in records)
                {
                    // Filled from the overridable hook, which returns null in the base class.
                    service.ActiveSiteServices = this.GetSiteServices(service.Uid);

                    // Add support for pre-Merlin SP1 databases
                    if (!SchemaInfo.Features.Contains(SchemaProvider.MerlinCloudGuid))
                    {
                        // Per-service metadata load for schemas lacking the named feature; a null
                        // property filter is passed.
                        var sqlResult = this.dal.ServiceGetMetadata(out var retRecord, service.ServiceHostId, null, out var metadata);
                        if (retRecord != null)
                        {
                            this.log.TraceErr("Getting metadata for service with id {0} failed with error {1}",
                                              service.ServiceHostId, retRecord.ReturnValue);
                            throw new InvalidOperationException(retRecord.ReturnValue);
                        }

                        // Builds MetadataMap from the rows; ToDictionary throws on two rows with
                        // the same Property.
                        service.MetadataMap =
                            metadata.ToDictionary(
                                x => x.Property,
                                x => x.Value);
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Overridable hook for task records; the base returns them unchanged and this class does
        /// not call it.
        /// </summary>
        protected virtual object[] PostProcessTask(object[] records)
        {
            return records;
        }

        /// <summary>
        /// Base has no site services, so ActiveSiteServices ends up null unless overridden.
        /// </summary>
        protected virtual string[] GetSiteServices(int controllerUid)
        {
            return null;
        }

        /// <summary>
        /// Convenience overload that passes no extension data.
        /// </summary>
        protected virtual ReturnRecord InternalCommonGet(string operationName, IDictionary<string, object> arguments,
                                                         OperationScopes operationScopes, int skip,
                                                         int maximumResultCount, bool returnTotalAvailableResultCount,
                                                         out int totalAvailableResultCount, out object[] records)
        {
            return this.InternalCommonGet(operationName, arguments, operationScopes, skip, maximumResultCount,
                                          returnTotalAvailableResultCount, null, out totalAvailableResultCount,
                                          out records);
        }

        /// <summary>
        /// Core get: turns scopes into an allowed-scope array, queries the DAL, then
        /// post-processes. The DAL's ReturnRecord is returned unchanged whether or not
        /// post-processing ran.
        /// </summary>
        protected virtual ReturnRecord InternalCommonGet(string operationName, IDictionary<string, object> arguments,
                                                         OperationScopes operationScopes, int skip,
                                                         int maximumResultCount, bool returnTotalAvailableResultCount,
                                                         object[] extensionData,
                                                         out int totalAvailableResultCount, out object[] records)
        {
            Guid[] allowedScopes = null;
            // Null scopes or full access give a null allowed-scope array, so no scope list goes to
            // the DAL.
            if ((operationScopes != null) && !operationScopes.HasFullAccess())
            {
                allowedScopes = operationScopes.AllowedScopes.ToArray();
            }

            // The third argument is always null here.
            var ret = this.dal.CommonGetLogic(operationName, arguments, null, allowedScopes, skip,
                                              maximumResultCount, returnTotalAvailableResultCount, extensionData, out totalAvailableResultCount, out records);

            // Post-processing also runs when the DAL reports ExtensionDataNotSuported, so results
            // returned with that code are enriched too; the base hook runs before the derived one.
            if (ret.IsSuccess || ret.Matches(ReturnCode.ExtensionDataNotSuported))
            {
                if (records != null)
                {
                    records = PostProcessGetBaseResults(operationName, records);
                    records = PostProcessGetResults(operationName, records);
                }
            }

            // Traces through the filtering log, not this class's cmdlet logger.
            FilteringLog.Log.TraceEntryExit("Leaving InternalCommonGet with status {0}", ret.ReturnValue);
            return ret;
        }

        #region implementation of SetServiceConfigurationData

        /// <summary>
        /// Logs the name and value of the configuration entry; the Do extension adds caller info
        /// before the scope starts.
        /// </summary>
        public ILowLevelOperationScope StartLoggingSetServiceConfigurationData(string name, string value, Guid? loggingId)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "name", name },
                { "value", value },
            };
            // No TargetTypes are set, unlike the metadata operations.
            return this.logging.StartLoggableOperation(new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.SetServiceConfigurationData,
                Parameters = parameters,
            }.Do(llop => this.SetLowLevelOperationCallerInfo(llop)));
        }

        /// <summary>
        /// Writes one named configuration value. Success depends only on the DAL ReturnRecord;
        /// result carries the new value when both old and new were reported.
        /// </summary>
        public ReturnRecord SetServiceConfigurationData(IList<OperationDetailInfoBase> loggingDetails, string name, string value, out ServiceConfigurationData result)
        {
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(SetServiceConfigurationData)))
            {
                // The SQL code is not examined; only retRecord decides success.
                var sqlResult = this.dal.SetServiceConfigurationData(out var retRecord, name, value, out var oldData, out var newData);

                // On failure result is set to null before returning the DAL record.
                if (retRecord != null)
                {
                    this.log.TraceErr("Setting service configuration data failed with error {0}", retRecord.ReturnValue);
                    result = null;
                    return retRecord;
                }

                // A detail and a result are produced only when both old and new data come back.
                if ((oldData != null) && (newData != null))
                {
                    loggingDetails.Add(new OperationDetailPropertyChangeInfo
                    {
                        Text = () => Logging.Resources.SetOperationDetails("SetServiceConfigurationData", name, oldData.Value, newData.Value),
                        PropertyName = name,
                        PreviousValue = oldData.Value,
                        NewValue = newData.Value,
                        IsSuccessful = true,
                    });
                    result = newData;
                }
                else
                {
                    // Still NoError: a write that reports no old or new data is not treated as a
                    // failure.
                    result = null;
                }

                return ReturnRecord.CreateRecord(ReturnCode.NoError, new string[0]);
            }
        }

        #endregion

        #region implementation of RemoveServiceConfigurationData

        /// <summary>
        /// Logs only the configuration name.
        /// </summary>
        public ILowLevelOperationScope StartLoggingRemoveServiceConfigurationData(string name, Guid? loggingId)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "name", name },
            };
            return this.logging.StartLoggableOperation(new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.RemoveServiceConfigurationData,
                Parameters = parameters,
            }.Do(llop => this.SetLowLevelOperationCallerInfo(llop)));
        }

        /// <summary>
        /// Removes one named configuration value; the detail carries the old value when the DAL
        /// returns it.
        /// </summary>
        public ReturnRecord RemoveServiceConfigurationData(IList<OperationDetailInfoBase> loggingDetails, string name)
        {
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(RemoveServiceConfigurationData)))
            {
                // As with the set path, the SQL code is not examined.
                var sqlResult = this.dal.RemoveServiceConfigurationData(out var retRecord, name, out var oldData);

                if (retRecord != null)
                {
                    this.log.TraceErr("Removing service configuration data failed with error {0}", retRecord.ReturnValue);
                    return retRecord;
                }

                // Without the removed data nothing is logged, but the call still succeeds.
                if (oldData != null)
                {
                    loggingDetails.Add(new OperationDetailActionInfo
                    {
                        Text = () => Logging.Resources.RemoveOperationDetails("RemoveServiceConfigurationData", name, oldData.Value),
                        IsSuccessful = true,
                    });
                }

                return ReturnRecord.CreateRecord(ReturnCode.NoError, new string[0]);
            }
        }

        #endregion

        /// <summary>
        /// Read-only access to the connection set passed to InitializeCommonCmdlets.
        /// </summary>
        protected SiteDataStoreConnection SiteConnection
        {
            get { return this.siteConnection; }
        }

        /// <summary>
        /// Always returns NoError; the outcome is reported through status. An unknown data store
        /// name throws from CheckDataStoreParameter instead.
        /// </summary>
        public ReturnRecord GetDataStoreStatus(string dataStore, out ServiceStatus status, out Dictionary<string, string> errorData)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);

            status = this.GetDataStoreStatus(dataStore, out errorData);
            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// Returns a data store's connection string. For the site connection the current string is
        /// returned without reloading; any other store is reloaded first.
        /// </summary>
        public virtual ReturnRecord GetDBConnection(string dataStore, out string connectionString)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);

            // The indexer is used after validation, so the name is known to the schema
            // definitions.
            DataStoreConnection connection = this.SiteConnection[dataStore];
            if (connection is SiteDataStoreConnection)
            {
                connectionString = connection.ConnectionString;
                return ReturnRecord.CreateRecord(ReturnCode.NoError);
            }

            // Load runs through Delegation, so an exception is traced and rethrown; a false result
            // maps to DatabaseOperationFailed.
            bool ret = this.Delegation(nameof(CommonCmdletsLogic) + "." + nameof(GetDBConnection), () =>
                {
                    return connection.Load();
                });

            // Set whatever Load returned, even on failure.
            connectionString = connection.ConnectionString;

            return ReturnRecord.CreateRecord(ret ? ReturnCode.NoError : ReturnCode.DatabaseOperationFailed);
        }

        /// <summary>
        /// Sets or clears a data store connection string with its own logging. Steps in order:
        /// permission check, caller-id stamp, logging scope, token check, data store validation,
        /// state-dependent permission, save. Every path that ends after the scope starts records
        /// the outcome in the finally block.
        /// </summary>
        public virtual ReturnRecord SetDBConnection(string connectionString, string dataStore, bool force, Guid? loggingId, out ServiceStatus status, out Dictionary<string, string> errorData)
        {
            ReturnRecord result = null;
            ILowLevelOperationScope operationScope = null;
            var details = new List<OperationDetailInfoBase>();
            // status and errorData are not assigned again in this method, so callers always get
            // Error and null from them.
            status = ServiceStatus.Error;
            errorData = null;

            try
            {
                int adminType = 0;
                bool logActiveOperation = false;

                // Check authorization right now to avoid putting unauthorized call to logging DB
                try
                {
                    admin.DemandPermission("SetDBConnection");
                }
                catch (UnauthorizedAccessException)
                {
                    // We try to log the failed operation, so we can't throw the exception right away.
                    adminType = 20;
                }

                // Built by hand rather than through SetLowLevelOperationCallerInfo so the admin
                // type chosen by the permission check above is kept; only caller id and client IP
                // are added.
                LowLevelOperationInfo lowLevelOperation = new LowLevelOperationInfo
                {
                    HighLevelOperationUid = loggingId,
                    Text = () => Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.Logging.Resources.SetDBConnection,
                    Parameters = new Dictionary<string, object> { { "connectionString", connectionString }, { "dataStore", dataStore } },
                    AdminType = adminType,
                };
                // Fills CallerId and InvalidBearerTokenMessage.
                SetLowLevelOperationCallerId(lowLevelOperation);

                string invalidBearerTokenMessage = lowLevelOperation.InvalidBearerTokenMessage;
                // True only when the SID lookup raised no exception.
                logActiveOperation = string.IsNullOrEmpty(invalidBearerTokenMessage);
                if (!logActiveOperation)
                {
                    // Reset the admin type to unknown if this is a cmdlet direct invocation
                    lowLevelOperation.AdminType = 0;
                }

                // Must follow the admin type reset, because a non-zero admin type hides a site
                // machine's own IP.
                SetLowLevelOperationClientIPAddress(lowLevelOperation);

                try
                {
                    // The scope opens before the bearer token is rejected, so even an
                    // invalid-token attempt is logged.
                    operationScope = this.logging.StartLoggableOperation(lowLevelOperation);
                }
                catch (ConfigurationLoggingException)
                {
                    // If the "force" flag is set, ignore the error; otherwise re-throw.
                    if (!force)
                    {
                        throw;
                    }
                }

                // Thrown only after the attempt was logged; the catch below turns it into
                // BearerTokenIsInvalid.
                if (!logActiveOperation)
                {
                    throw new InvalidBearerTokenException(invalidBearerTokenMessage);
                }

                // Validation comes after logging starts; an UnknownDataStoreException is not
                // caught here, so it propagates while the finally block still records a failed
                // result.
                dataStore = this.CheckDataStoreParameter(dataStore);
                DataStoreConnection connection = this.SiteConnection[dataStore];
                string prevConnectionString = connection.ConnectionString;

                // An empty or whitespace string clears the connection, which is allowed only in
                // the Initial or DatabaseError states.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    try
                    {
                        // In case we are setting empty DB connection string
                        this.admin.DemandPermission("SetDBConnection", ServiceRegistrationStates.Initial | ServiceRegistrationStates.DatabaseError);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Allow resetting the DB connection if the user is on an unconfigured machine
                        if (!force)
                        {
                            throw;
                        }
                        // With force, clearing is allowed in every listed registration state;
                        // without force the first denial is rethrown.
                        this.admin.DemandPermission("SetDBConnection", ServiceRegistrationStates.Initial | ServiceRegistrationStates.DatabaseError | ServiceRegistrationStates.DatabaseConfigured | ServiceRegistrationStates.SiteConfiguredButNotInitialized | ServiceRegistrationStates.SiteConfigured);
                    }
                }
                else
                {
                    // In case we are setting proper DB connection string
                    this.admin.DemandPermission("SetDBConnection", ServiceRegistrationStates.Initial);

                    // If a DB connection already exists, refuse, so we get a deliberate message
                    if (!string.IsNullOrWhiteSpace(prevConnectionString))
                    {
                        // Assigning result inside the return lets the finally block report this
                        // outcome to the scope.
                        return (result = ReturnRecord.CreateRecord(ReturnCode.SiteDatabaseConnectionStringIsAlreadySet));
                    }
                }

                // The in-memory value changes before Save so Save writes the new string.
                connection.ConnectionString = connectionString;
                bool saved = this.Delegation(nameof(CommonCmdletsLogic) + "." + nameof(SetDBConnection), () =>
                {
                    return connection.Save();
                });

                // A failed save puts the previous string back so memory matches what is stored.
                if (!saved)
                {
                    connection.ConnectionString = prevConnectionString;
                }

                // There is no scope when force let a logging failure through, so no detail is
                // recorded.
                if (operationScope != null)
                {
                    details.Add(new OperationDetailPropertyChangeInfo
                    {
                        Text = () => Logging.Resources.SetOperationDetails("SetDBConnection", "ConnectionString", prevConnectionString, connectionString),
                        PreviousValue = prevConnectionString,
                        NewValue = connectionString,
                        IsSuccessful= saved,
                    });
                }
                // The detail above records saved as its success, and this record follows it.
                return (result = ReturnRecord.CreateRecord(saved ? ReturnCode.NoError : ReturnCode.DatabaseOperationFailed));
            }
            catch (InvalidBearerTokenException x)
            {
                // Creates the record from the exception with the BearerTokenIsInvalid code.
                return (result = ReturnRecord.CreateRecord(x, ReturnCode.BearerTokenIsInvalid));
            }
            catch (ConfigurationLoggingException x)
            {
                // Reached when opening the scope fails without force, or any later configuration
                // logging failure; it also raises the SetDBConnection event-log error.
                this.events.RaiseSetDBConnectionError(x.ToString());
                return (result = ReturnRecord.CreateRecord(x, ReturnCode.ConfigurationLoggingException));
            }
            finally
            {
                // Runs on every exit, even with an unhandled exception, and closes the scope in
                // order: details, result, stop, dispose.
                if (operationScope != null)
                {
                    operationScope.StartAndStopLoggableDetails(details);
                    // result is null when an exception escaped, which is logged as a failure; the
                    // time comes from the timer factory.
                    operationScope.SetOperationResult(result != null && result.IsSuccess, Implementation<ITimerFactory2>().Now, string.Empty);
                    operationScope.StopOperation();
                    operationScope.Dispose();
                }
            }
        }

        /// <summary>
        /// Tests a candidate connection string without saving it. The data store name is validated
        /// first, so an unknown name throws even when the string is empty.
        /// </summary>
        public virtual ReturnRecord TestDBConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out ServiceStatus status, out Dictionary<string, string> extraData)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);
            // An empty string is not an error: status becomes MissingConfigurationInformation and
            // the record is NoError.
            if (string.IsNullOrEmpty(connectionString))
            {
                status = ServiceStatus.MissingConfigurationInformation;
                extraData = null;
            }
            else
            {
                // Without a DAL there is nothing to test with, so DalUninitialized is reported
                // with NoError.
                if (dal == null)
                {
                    status = ServiceStatus.DalUninitialized;
                    extraData = null;
                }
                else
                {
                    // A tuple carries both values out of the lambda, since out parameters cannot
                    // be assigned inside it.
                    var statusAndData = this.Delegation(nameof(CommonCmdletsLogic) + "." + nameof(TestDBConnection), () =>
                    {
                        var stat = this.dal.TestDalConnection(connectionString, dataStore, returnExtraDatabaseData, out var data);
                        return Tuple.Create(stat, data);
                    });
                    status = statusAndData.Item1;
                    extraData = statusAndData.Item2;
                    // Only a connectable database with an uninitialized schema changes the record,
                    // to DatabaseUninitialized; every other status, failures included, returns
                    // NoError.
                    return ReturnRecord.CreateRecord(status == ServiceStatus.ConnectionStringSucceededButSchemaUninitialized ? ReturnCode.DatabaseUninitialized : ReturnCode.NoError);
                }
            }

            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// Produces a schema script for the given options; the local tempSchema is needed because
        /// an out parameter cannot be captured by the lambda.
        /// </summary>
        public virtual ReturnRecord GetSchemas(string databaseName, string serviceGroupName, string scriptType, bool localDatabase, string sid, string dataStore, out string schema)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);

            // Rights and Azure options go to the provider as an empty string and false.
            string tempSchema = null;
            var rec = this.Delegation(nameof(CommonCmdletsLogic) + "." + nameof(GetSchemas), () =>
            {
                return this.schemaProvider.GetSchemas(databaseName, serviceGroupName, scriptType, localDatabase, sid, dataStore, string.Empty, false, out tempSchema);
            });

            schema = tempSchema;
            return rec;
        }

        /// <summary>
        /// Same as GetSchemas but reads every option, including DatabaseRights and AzureDatabase,
        /// from the configuration object.
        /// </summary>
        public ReturnRecord GetDBSchemaUsingConfiguration(SchemaConfiguration schemaConfiguration, out string schema)
        {
            var dataStore = this.CheckDataStoreParameter(schemaConfiguration.DataStore);

            string tempSchema = null;
            var rec = this.Delegation(nameof(CommonCmdletsLogic) + "." + nameof(GetSchemas), () =>
            {
                return this.schemaProvider.GetSchemas(schemaConfiguration.DatabaseName, schemaConfiguration.ServiceGroupName, schemaConfiguration.ScriptType, schemaConfiguration.LocalDatabase, schemaConfiguration.Sid, dataStore, schemaConfiguration.DatabaseRights, schemaConfiguration.AzureDatabase, out tempSchema);
            });

            schema = tempSchema;
            return rec;
        }

        /// <summary>
        /// No Delegation or try: exceptions from the DAL propagate, and success is always NoError.
        /// </summary>
        public ReturnRecord GetDBVersionChangeScript(string databaseName, Version targetVersion, string dataStore, out string script, out bool needsExclusive, out bool canUndo)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);

            script = this.dal.GetSchemaUpdateScript(this.constants.ServiceInstanceName, databaseName, targetVersion, dataStore, out needsExclusive, out canUndo);
            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// Lists database versions reachable from the current one. A DALException becomes a
        /// DatabaseOperationFailed record with the exception text and message attached; any other
        /// exception is traced and rethrown.
        /// </summary>
        public ReturnRecord GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore, out Version[] versions)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);

            versions = new Version[0];
            ReturnRecord rec = ReturnRecord.CreateRecord(ReturnCode.NoError);

            // versions stays an empty array when the DAL call fails.
            try
            {
                versions = this.dal.GetPossibleDBVersions(includeCurrent, includeUpgrades, includeDowngrades, includeUnreachable, dataStore);
            }
            catch (DALException x)
            {
                // The exception text goes into OtherData["Exception"] and its message becomes the
                // record's format item.
                this.log.TraceMsg("GetPossibleDBVersions: Failed to get database version info:\n{0}", x);
                rec = ReturnRecord.CreateRecord(ReturnCode.DatabaseOperationFailed);
                rec.OtherData["Exception"] = x.ToString();
                rec.FormatItems.Add(x.Message);
            }
            catch (System.Exception e)
            {
                // Non-DAL exceptions are traced and rethrown rather than turned into a record.
                this.log.TraceMsg("GetPossibleDBVersions: Failed to get database version info:\n{0}", e);
                throw;
            }

            return rec;
        }

        /// <summary>
        /// Reports capability names: the interface defaults always, plus the status-dependent ones
        /// when the site store is in a usable state.
        /// </summary>
        public virtual ReturnRecord GetServiceAddedCapability(out string[] capabilities)
        {
            // Only the site store's status matters here; errorData is not used.
            ServiceStatus status = this.GetDataStoreStatus("Site", out var errorData);
            List<string> capabs = new List<string>(this.ServiceAddedInterfaceCapabilities());
            // Only these five statuses add the extra capabilities; any other status, such as
            // MissingConfigurationInformation, yields only the defaults.
            switch (status)
            {
                case ServiceStatus.Operational:
                case ServiceStatus.SchemaOutOfDate:
                case ServiceStatus.SchemaLaterThanServiceSchema:
                case ServiceStatus.WCFProperlyConfiguredAndOperational:
                case ServiceStatus.DBPermissionError:
                    {
                        // some services (MCS / Forge) will provide additional capabilities in a DAL probe dependent fashion
                        // instead of just return their default named set. By allowing for these to be added and aggregated
                        // we have a better chance of capturing those values and exposing them through the Registry entry
                        // (all determined by the overridden methods)
                        capabs.AddRange(this.GetServiceAddedCapabilityLogic(status));
                        break;
                    }
            }
            // The list may hold duplicates if both sources return the same name.
            capabilities = capabs.ToArray();
            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// One entry per connection in the site connection set, each with its live status.
        /// </summary>
        public virtual ReturnRecord GetDataStore(out DataStoreConfiguration[] dataStores)
        {
            // Status is computed per store through GetDataStoreStatus, so a store with a DAL may
            // trigger a DAL status query.
            dataStores = this.SiteConnection.Select(connection =>
            {
                return new DataStoreConfiguration
                {
                    DataStore = connection.DataStore,
                    SchemaName = constants.SchemaDefinitions[connection.DataStore].Name,
                    ConnectionString = connection.ConnectionString,
                    DatabaseType = DatabaseType.Unknown,
                    Provider = "MSSQL",
                    Status = GetDataStoreStatus(connection.DataStore, out _)
                };
            }).ToArray();

            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        public ILowLevelOperationScope StartLoggingResetDataStore(string dataStore, Guid? loggingId)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "dataStore", dataStore },
            };
            return this.logging.StartLoggableOperation(new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.ResetDataStore,
                Parameters = parameters,
            }.Do(llop => this.SetLowLevelOperationCallerInfo(llop)));
        }

        /// <summary>
        /// Reloads a non-site data store's connection and returns its resulting status;
        /// loggingDetails is not written.
        /// </summary>
        public virtual ReturnRecord ResetDataStore(IList<OperationDetailInfoBase> loggingDetails, string dataStore, out ServiceStatus status)
        {
            dataStore = this.CheckDataStoreParameter(dataStore);

            DataStoreConnection connection = this.SiteConnection[dataStore];
            // The site database is refused with an exception rather than a return code.
            if (connection is SiteDataStoreConnection)
            {
                throw new InvalidOperationException("Specified DataStore refers to the site database.");
            }

            bool ret = connection.Load(); // No delegation since we don't care about detailed error information for the cmdlet error records.
            // Read after Load so it reflects the reload.
            status = connection.Status;
            return ReturnRecord.CreateRecord(ret ? ReturnCode.NoError : ReturnCode.DatabaseOperationFailed);
        }

        /// <summary>
        /// This method returns more ServiceAddedCapability entries
        /// </summary>
        /// <param name="status"></param>
        protected virtual string[] GetServiceAddedCapabilityLogic(ServiceStatus status)
        {
            // Two feature checks decide the extras. MultipleDataStore adds
            // "EnhancedDataStoreCmdlet", plus "MultipleDataStore" when at least one extra
            // connection exists; Activity adds two more. With both features and one extra
            // connection this returns four names.
            var capabilities = new List<string>();

            if (this.schemaProvider.SdkSchemaFeaturePresent(SdkSchemaFeature.MultipleDataStore.ToString()))
            {
                capabilities.Add("EnhancedDataStoreCmdlet");

                // Connections holds only the stores beyond the site, so zero means the site alone.
                if (this.SiteConnection.Connections.Count > 0)
                {
                    capabilities.Add("MultipleDataStore");
                }
            }

            // Independent of the data store check; both feature blocks can add names.
            if (this.schemaProvider.SdkSchemaFeaturePresent(SdkSchemaFeature.Activity.ToString()))
            {
                capabilities.Add("Extended long running task support");
                capabilities.Add("Fine-grained Activity Reporting");
            }

            return capabilities.ToArray();
        }

        /// <summary>
        /// Normally the sdk services create additional default capability entries.
        /// We have added a virtual method to allow overrides for any additional capabilities the sdk services
        /// can create.
        /// </summary>
        protected virtual IEnumerable<string> ServiceAddedInterfaceCapabilities()
        {
            // Base defaults are empty.
            return new string[] { };
        }

        /// <summary>
        /// Three cached connection states are returned as they are, with their ErrorData and
        /// without asking the DAL; otherwise the DAL decides, or DalUninitialized when there is
        /// none.
        /// </summary>
        protected virtual ServiceStatus GetDataStoreStatus(string dataStore, out Dictionary<string, string> errorData)
        {
            DataStoreConnection connection = this.SiteConnection[dataStore];
            // Unknown, MissingConfigurationInformation and
            // ConnectionStringSucceededButSchemaUninitialized come from the connection itself.
            if ((connection.Status == ServiceStatus.Unknown) || (connection.Status == ServiceStatus.MissingConfigurationInformation ||
                (connection.Status == ServiceStatus.ConnectionStringSucceededButSchemaUninitialized)))
            {
                errorData = connection.ErrorData;
                return connection.Status;
            }

            // errorData is null in this branch.
            if (this.dal == null)
            {
                errorData = null;
                return ServiceStatus.DalUninitialized;
            }

            // The DAL reports live status and error data for the named store.
            return this.dal.GetDalStatus(dataStore, out errorData);
        }

        /// <summary>
        /// Normalizes and validates a data store name. Null or empty becomes "Site". Every name
        /// must be a schema definition key, and names other than "Site" must also have a
        /// connection; for a store named Extra both must hold. Failing either throws
        /// UnknownDataStoreException.
        /// </summary>
        private string CheckDataStoreParameter(string dataStore)
        {
            // An empty name is treated the same as null.
            if (string.IsNullOrEmpty(dataStore))
            {
                dataStore = "Site";
            }

            // "Site" is matched case-insensitively in the second test; the first test depends on
            // the key collection's own comparison.
            if (!this.constants.SchemaDefinitions.Keys.Contains(dataStore) ||
                (!dataStore.Equals("Site", StringComparison.OrdinalIgnoreCase) && !this.SiteConnection.Connections.ContainsKey(dataStore)))
            {
                throw new UnknownDataStoreException();
            }

            return dataStore;
        }

        /// <summary>
        /// Reports the site status, unless the site reports it is not one of this product's
        /// databases, in which case the extra stores are tried in turn.
        /// </summary>
        public virtual ReturnRecord GetServiceStatus(out ServiceStatus status, out Dictionary<string, string> errorData)
        {
            status = this.GetDataStoreStatus("Site", out errorData);

            // Only this one status triggers the fallback to the other stores.
            if (status == ServiceStatus.ConnectionStringSucceededButNotObrotroDatabase)
            {
                // Stops at the first store whose status differs; if none does, status and
                // errorData come from the last store checked.
                foreach (string ds in this.SiteConnection.Connections.Keys)
                {
                    status = this.GetDataStoreStatus(ds, out errorData);
                    if (status != ServiceStatus.ConnectionStringSucceededButNotObrotroDatabase)
                    {
                        break;
                    }
                }
            }

            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// Same parameter layout as the task metadata logging, with "Service" as the target type.
        /// </summary>
        public ILowLevelOperationScope StartLoggingSetServiceMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, bool allowUpdate, Guid? loggingId)
        {
            Dictionary<string, object> objectIdParameters = objectIds.Select((x, i) => new { Item = x, Index = i }).ToDictionary(x => $"objectIds[{x.Index}]", x => (object)x.Item);
            Dictionary<string, object> propertyParameters = properties.ToDictionary(x => "properties[" + x.Key + "]", x => (object)x.Value);
            var otherParameters = new Dictionary<string, object>
            {
                { "objectName", objectName },
                { "allowUpdate", allowUpdate }
            };
            var parameters = new[] { objectIdParameters, propertyParameters, otherParameters }.SelectMany(dict => dict).ToDictionary(pair => pair.Key, pair => pair.Value);

            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.SetServiceMetadata,
                Parameters = parameters,
                TargetTypes = new[] { "Service" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Service counterpart of SetTaskMetadata with the same loop, stop-on-first-failure and
        /// results rules; the detail entries carry no TargetObjectName.
        /// </summary>
        public ReturnRecord SetServiceMetadata(IList<OperationDetailInfoBase> loggingDetails, Guid[] objectIds, string objectName, Dictionary<string, string> properties, bool allowUpdate, out Dictionary<string, string> results)
        {
            results = new Dictionary<string, string>();

            foreach (Guid objectId in objectIds)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    Metadata oldMetadata;
                    Metadata newMetadata;
                    var key = pair.Key;
                    var value = pair.Value;
                    // As in the task path, a non-null retRecord wins over the SQL code.
                    var sqlResult = this.dal.ServiceSetMetadata(out var retRecord, objectId, objectName, key, value, allowUpdate, out oldMetadata, out newMetadata);
                    if (retRecord != null)
                    {
                        log.TraceErr("Failed to set metadata '{0}' to Service on object '{1}/{2}' error: {3}", new object[] { key, objectId, objectName, retRecord.ReturnValue });
                        return retRecord;
                    }
                    switch (sqlResult)
                    {
                        case SqlReturnCode.ElementNotFound:
                            log.TraceErr<string, Guid, string>("Failed to set metadata '{0}' to Service on object '{1}/{2}' error: could not locate object", key, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.ObjectNotFound);

                        case SqlReturnCode.AlreadyExist:
                            log.TraceErr<string, Guid, string>("Failed to add metadata '{0}' to Service on object '{1}/{2}' error: metadata already exists", key, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.AlreadyExists);

                        case SqlReturnCode.Success:
                            // Both values are needed for the detail and the results entry.
                            if ((oldMetadata != null) && (newMetadata != null))
                            {
                                string propertyName = "MetadataMap[" + key + "]";
                                loggingDetails.Add(new OperationDetailPropertyChangeInfo
                                {
                                    Text = () => Logging.Resources.SetOperationDetails("SetServiceMetadata", propertyName, oldMetadata.Value, newMetadata.Value),
                                    PropertyName = propertyName,
                                    PreviousValue = oldMetadata.Value,
                                    NewValue = newMetadata.Value,
                                    TargetObjectType = "Service",
                                    TargetObjectUid = objectId.ToString(),
                                    IsSuccessful = true
                                });
                                results[key] = newMetadata.Value;
                            }
                            break;

                        default:
                            log.TraceErr<string, Guid, string>("Failed to set metadata '{0}' to Service on object '{1}/{2}' error: database error", key, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.DatabaseOperationFailed);
                    }
                }
            }

            return ReturnRecord.CreateRecord(ReturnCode.NoError, new string[0]);
        }

        /// <summary>
        /// Flattens ids, properties and the object name exactly as the task removal logging does.
        /// </summary>
        public ILowLevelOperationScope StartLoggingRemoveServiceMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, Guid? loggingId)
        {
            Dictionary<string, object> objectIdParameters = objectIds.Select((x, i) => new { Item = x, Index = i }).ToDictionary(x => $"objectIds[{x.Index}]", x => (object)x.Item);
            Dictionary<string, object> propertyParameters = properties.ToDictionary(x => "properties[" + x.Key + "]", x => (object)x.Value);
            var otherParameters = new Dictionary<string, object> {{ "objectName", objectName }};
            var parameters = new[] { objectIdParameters, propertyParameters, otherParameters }.SelectMany(dict => dict).ToDictionary(pair => pair.Key, pair => pair.Value);

            LowLevelOperationInfo llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.RemoveServiceMetadata,
                Parameters = parameters,
                TargetTypes = new[] { "Service" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return this.logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Service counterpart of RemoveTaskMetadata; only property keys are used and the first
        /// failure ends the loop.
        /// </summary>
        public ReturnRecord RemoveServiceMetadata(IList<OperationDetailInfoBase> loggingDetails, Guid[] objectIds, string objectName, Dictionary<string, string> properties)
        {
            foreach (Guid objectId in objectIds)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    Metadata oldMetadata;
                    string name = pair.Key;
                    SqlReturnCode sqlResult = this.dal.ServiceRemoveMetadata(out var retRecord, objectId, objectName, name, out oldMetadata);
                    if (retRecord != null)
                    {
                        this.log.TraceErr("Failed to remove metadata '{0}' from Service on object '{1}/{2}' error: {3}", new object[] { name, objectId, objectName, retRecord.ReturnValue });
                        return retRecord;
                    }
                    switch (sqlResult)
                    {
                        case SqlReturnCode.ElementNotFound:
                            this.log.TraceErr<string, Guid, string>("Failed to remove metadata '{0}' from Service on object '{1}/{2}' error: could not locate object", name, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.ObjectNotFound);

                        case SqlReturnCode.Success:
                            // The detail is added only when the removed value is reported.
                            if (oldMetadata != null)
                            {
                                loggingDetails.Add(new OperationDetailActionInfo
                                {
                                    Text = () => Logging.Resources.RemoveOperationDetails("RemoveServiceMetadata", "MetadataMap[" + name + "]", oldMetadata.Value),
                                    TargetObjectType = "Service",
                                    TargetObjectUid = objectId.ToString(),
                                    IsSuccessful = true
                                });
                            }
                            break;

                        default:
                            this.log.TraceErr<string, Guid, string>("Failed to remove metadata from Service on object '{1}/{2}' error: database error", name, objectId, objectName);
                            return ReturnRecord.CreateRecord(ReturnCode.DatabaseOperationFailed);
                    }
                }
            }

            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// Read by GetRegistrationState; an override returning false makes a fully registered
        /// machine report SiteConfiguredButNotInitialized.
        /// </summary>
        public virtual bool IsRegistrationStateSiteConfigured
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the details for this service group:
        /// 1) The result of the lookup
        /// 2) The name of the service group
        /// 3) The service group uid of the service group
        /// </summary>
        /// <returns>
        /// Item.1 - Return record of the lookup
        /// Item.2 - Service group name
        /// Item.3 - Service group uid
        /// </returns>
        public Tuple<ReturnRecord, string, Guid> GetServiceGroupDetails()
        {
            // Public wrapper that adds a MethodLogger scope around the DAL lookup.
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(GetServiceGroupDetails)))
            {
                return this.GetServiceGroupDetailsInternal();
            }
        }

        #region implementation of ResetServiceGroupMembership

        /// <summary>
        /// One logged parameter per service instance keyed by position; the values are the
        /// ServiceInstance objects themselves.
        /// </summary>
        public ILowLevelOperationScope StartLoggingResetServiceGroupMembership(ServiceInstance[] configInterServiceInstance, Guid? loggingId)
        {
            // A null array throws before the scope starts.
            Dictionary<string, object> parameters = configInterServiceInstance.Select((x, i) => new { Item = x, Index = i }).ToDictionary(x => $"configInterServiceInstance[{x.Index}]", x => (object)x.Item);

            var llop = new LowLevelOperationInfo
            {
                HighLevelOperationUid = loggingId,
                Text = () => Logging.Resources.ResetServiceGroupMembership,
                Parameters = parameters,
                TargetTypes = new[] { "ServiceInstance" },
            };
            SetLowLevelOperationCallerInfo(llop);
            return logging.StartLoggableOperation(llop);
        }

        /// <summary>
        /// Rebuilds service group membership from the given instances. A non-empty reset then
        /// rewrites the stored configuration service locations, marks registration as complete and
        /// notifies the DAL, in that order. An empty reset or a caught ISM exception returns
        /// SiteNotFound, except the incompatible-uid case.
        /// </summary>
        public ReturnRecord ResetServiceGroupMembership(IList<OperationDetailInfoBase> loggingDetails, ServiceInstance[] configInterServiceInstance)
        {
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(ResetServiceGroupMembership)))
            {
                // Default outcome for every path that does not return earlier.
                ReturnCode retValue = ReturnCode.SiteNotFound;
                try
                {
                    // Discovery is built from the supplied instances, not from stored locations.
                    IServiceDiscovery serviceDiscovery = this.ism.CreateServiceDiscovery(configInterServiceInstance);
                    // The ISM reset returns the instances it found; an empty result skips all
                    // writes.
                    IEnumerable<ServiceInstance> serviceInstances = this.ism.Reset(serviceDiscovery);
                    // Any() enumerates the result, and the same sequence is passed on to the
                    // location reset.
                    if (serviceInstances.Any())
                    {
                        // The configServiceLocation in the database is only authoritative if this machine (and thus it's configuration in itself)
                        // was the configuration controller. So as part of the Reset command it needs to be updated unconditionally.
                        ReturnRecord ret = this.ResetConfigurationServiceLocation(serviceInstances);
                        // A failed location reset stops the sequence before the registration flag
                        // is set.
                        if ((ret != null) && !ret.IsSuccess)
                        {
                            return ret;
                        }

                        // Marks registration complete; GetRegistrationState reads this flag back.
                        // The SQL code is not examined.
                        var sqlResult = this.dal.ServiceGroupDetailsSetCompletedRegistration(out ret, true);
                        if (ret != null)
                        {
                            this.log.TraceErr("ServiceGroupDetailsSetCompletedRegistration failed with error {0}", ret.ReturnValue);
                            return ret;
                        }

                        // Runs only after both writes succeeded.
                        this.dal.OnServiceGroupMembershipReset();

                        return ReturnRecord.CreateRecord(ReturnCode.NoError);
                    }
                }
                catch (NoSuitableServiceInstanceException x)
                {
                    // Traced as a message, not an error; the result stays SiteNotFound.
                    this.log.TraceMsg(
                            "The Reset method on the inter-service manager failed with exception {0}", x);
                }
                catch (IncompatibleServiceGroupUidException x)
                {
                    this.log.TraceMsg(
                            "The Reset method on the inter-service manager failed with exception {0}", x);
                    // The only exception mapped to its own return code.
                    retValue = ReturnCode.IncompatibleServiceGroupUid;
                }
                catch (InterServiceManagerException x)
                {
                    // Any other ISM failure is traced as an error and also ends as SiteNotFound.
                    this.log.TraceErr(
                        "The Reset method on the inter-service manager failed with exception {0}", x);
                }

                return ReturnRecord.CreateRecord(retValue);
            }
        }

        #endregion

        /// <summary>
        /// A null SID is never trusted, and the ISM is not queried for it.
        /// </summary>
        public bool IsPeerServiceTrusted(IdentityReference sid)
        {
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(IsPeerServiceTrusted)))
            {
                // Passes the SID's string value to the ISM.
                return sid != null && this.ism.IsPeerServiceTrusted(sid.Value);
            }
        }

        /// <summary>
        /// Same null handling as IsPeerServiceTrusted, against the inter-service trust check.
        /// </summary>
        public bool IsInterServiceTrusted(IdentityReference sid)
        {
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(IsInterServiceTrusted)))
            {
                return sid != null && this.ism.IsInterServiceTrusted(sid.Value);
            }
        }

        /// <summary>
        /// Copies the ISM's current registrations into an array.
        /// </summary>
        public ServiceInstance[] GetRegisteredServiceInstances()
        {
            return this.ism.RegisteredServiceInstances.ToArray();
        }

        /// <summary>
        /// Applies the zone filter to every registered instance.
        /// </summary>
        public ServiceInstance[] GetReachableRegisteredServiceInstances()
        {
            ServiceInstance[] serviceInstances = this.GetRegisteredServiceInstances();

            return this.GetReachableServiceInstances(serviceInstances);
        }

        /// <summary>
        /// Always returns NoError; when the service group lookup fails it still queries endpoints,
        /// with a null name and Guid.Empty.
        /// </summary>
        public ReturnRecord GetServiceInstances(out ServiceInstance[] serviceInstances)
        {
            this.log.TraceEntryExit("{0} entered", nameof(CommonCmdletsLogic) + "." + nameof(GetServiceInstances));

            string serviceGroupName = null;
            Guid serviceGroupUid = Guid.Empty;
            // Item1 is the lookup record, Item2 the name and Item3 the uid.
            Tuple<ReturnRecord, string, Guid> result = this.GetServiceGroupDetailsInternal();
            if (result.Item1.IsSuccess)
            {
                serviceGroupName = result.Item2;
                serviceGroupUid = result.Item3;
            }

            // The endpoint query uses whatever group identity was found.
            serviceInstances = ServiceEndpoints.GetServiceInstances(serviceGroupName, serviceGroupUid, this.log);
            this.log.TraceEntryExit("{0} exit", nameof(CommonCmdletsLogic) + "." + nameof(GetServiceInstances));

            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// Derives the registration state from the site store status, the stored completion flag
        /// and the ISM. Example: Operational with the feature guid present, the flag set, the ISM
        /// initialized and this machine registered gives SiteConfigured, or
        /// SiteConfiguredButNotInitialized when the override says so.
        /// </summary>
        public ServiceRegistrationStates GetRegistrationState()
        {
            // Only the site store is consulted; errorData is not used.
            ServiceStatus status = this.GetDataStoreStatus("Site", out var dataStoreStatusErrorData);

            ServiceRegistrationStates registrationState;
            // A registration flag is consulted only when the site status is "not a Obrotro
            // database" or Operational on a schema with the Galahad feature; Operational without
            // it falls through to DatabaseError.
            if (status == ServiceStatus.ConnectionStringSucceededButNotObrotroDatabase || (status == ServiceStatus.Operational && SchemaInfo.Features.Contains(SchemaProvider.GalahadGuid)))
            {
                // A DAL failure here yields the enum's default value rather than an exception.
                this.dal.ServiceGroupDetailsGetCompletedRegistration(out ReturnRecord ret, out bool retValue);
                if (ret != null)
                {
                    this.log.TraceErr("ServiceGroupDetailsGetCompletedRegistration failed with error {0}", ret.ReturnValue);
                    registrationState = default(ServiceRegistrationStates);
                }
                else if (retValue && this.ism.Initialized && this.ism.IsThisMachineRegistered())
                {
                    // All three conditions must hold: flag set, ISM initialized, and this machine
                    // registered.
                    registrationState = this.IsRegistrationStateSiteConfigured
                                            ? ServiceRegistrationStates.SiteConfigured
                                            : ServiceRegistrationStates.SiteConfiguredButNotInitialized;
                }
                else
                {
                    registrationState = ServiceRegistrationStates.DatabaseConfigured;
                }
            }
            else if (status == ServiceStatus.MissingConfigurationInformation)
            {
                // No connection information at all means registration has not started.
                registrationState = ServiceRegistrationStates.Initial;
            }
            else
            {
                // Every other status, unknown and uninitialized schema included, is treated as a
                // database error.
                registrationState = ServiceRegistrationStates.DatabaseError;
            }

            this.log.TraceMsg("GetRegistrationState: Registration state is {0}", registrationState.ToString());
            return registrationState;
        }

        /// <summary>
        /// Stores the given instances as the configuration service locations, then records the
        /// ISM's service group uid as the configuration service group. The first failure returns at
        /// once, and an earlier write is not undone.
        /// </summary>
        public ReturnRecord ResetConfigurationServiceLocation(IEnumerable<ServiceInstance> serviceInstances)
        {
            ReturnRecord ret;
            // Each DAL write reports failure only through the out ReturnRecord.
            this.dal.ConfigurationServiceLocationReset(out ret, serviceInstances);
            if (ret != null)
            {
                this.log.TraceErr("ResetConfigurationServiceLocation failed with error {0}", ret.ReturnValue);
                return ret;
            }

            // The group uid comes from the ISM, not from the instances.
            this.dal.ServiceGroupDetailsSetConfigServiceGroup(out ret, this.ism.ServiceGroupUid);
            if (ret != null)
            {
                this.log.TraceErr("ServiceGroupDetailsSetConfigServiceGroup failed with error {0}", ret.ReturnValue);
                return ret;
            }

            return ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        /// <summary>
        /// This method retrieves the endpoint definitions that are provided on an SDK service
        /// in hosting environments where services are not activated through svcutil.exe
        /// </summary>
        public IList<EndpointDefinition> GetEndpointDefinitions(Configuration appConfig)
        {
            // Builds endpoint definitions from the WCF serviceModel section of the given
            // configuration.
            this.log.TraceEntryExit("CommonCmdletsLogic.GetEndpointDefinitions: entered");
            // A missing configuration or serviceModel section gives an empty list, not null.
            if (appConfig == null)
            {
                this.log.TraceErr($"{nameof(CommonCmdletsLogic)}.GetEndpointDefinitions: No app config");
                return new List<EndpointDefinition>();
            }
            // Returns null when the configuration has no serviceModel group, which the next check
            // handles.
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(appConfig);
            if (serviceModel == null)
            {
                this.log.TraceErr($"{nameof(CommonCmdletsLogic)}.GetEndpointDefinitions: No Services in app config");
                return new List<EndpointDefinition>();
            }
            // Starts empty so a malformed-configuration error still leaves a usable sequence.
            IEnumerable<ServiceEndpointElement> endpoints = new List<ServiceEndpointElement>();
            try
            {
                // Collects every endpoint of every service element.
                endpoints =
                    serviceModel.Services.Services
                        .OfType<ServiceElement>()
                        .SelectMany(x => x.Endpoints.OfType<ServiceEndpointElement>());
            }
            catch (ConfigurationErrorsException)
            {
                this.log.TraceErr($"{nameof(CommonCmdletsLogic)}.GetEndpointDefinitions: Malformed Configuration file.");
            }

            this.log.TraceMsg("CommonCmdletsLogic.GetEndpointDefinitions: located {0} endpoints", endpoints.Count());

            // Only wsHttpBinding (any casing) maps to the binding name "wcf_HTTP_kerb"; every
            // other binding gives an empty string.
            IList<EndpointDefinition> res = endpoints
                .Select(x => new EndpointDefinition
                {
                    EndpointAddress = x.Address.ToString(),
                    EndpointContract = x.Contract,
                    Binding = x.Binding.Equals("wsHttpBinding", StringComparison.OrdinalIgnoreCase) ? "wcf_HTTP_kerb" : string.Empty,
                    BindingConfiguration = x.BindingConfiguration
                })
                .ToList();

            this.log.TraceEntryExit("CommonCmdletsLogic.GetEndpointDefinitions: exit - returning list of {0} endpoints", res.Count);
            return res;
        }

        /// <summary>
        /// Runs on DalStarted: initializes the ISM from stored locations first, then creates the
        /// timer if none exists. A repeated start re-runs initialization but keeps the existing
        /// timer.
        /// </summary>
        private void CreateServiceLocationUpdateTimer()
        {
            // Must precede the timer so the first tick finds an initialized ISM.
            this.InitializeConfigurationServiceLocations();
            if (this.configServiceLocationUpdateTimer == null)
            {
                // Uses 600000 as both the first delay and the period, with no state object;
                // TimerFunc performs each reconciliation.
                this.configServiceLocationUpdateTimer = Implementation<ITimerFactory2>().CreateTimer(this.TimerFunc, null, 600000L, 600000L);
            }
        }
        /// <summary>
        /// Runs on DalStopped: disposes the timer and clears the field so the next start can create
        /// a new one.
        /// </summary>
        private void DisposeServiceLocationUpdateTimer()
        {
            if (this.configServiceLocationUpdateTimer != null)
            {
                this.configServiceLocationUpdateTimer.Dispose();
                this.configServiceLocationUpdateTimer = null;
            }
            // The ISM is terminated even when no timer existed.
            this.ism.Terminate();
        }

        /// <summary>
        /// Returns the DAL record on failure, or NoError, together with the name and uid from the
        /// out values.
        /// </summary>
        private Tuple<ReturnRecord, string, Guid> GetServiceGroupDetailsInternal()
        {
            using (new MethodLogger(nameof(CommonCmdletsLogic) + "." + nameof(GetServiceGroupDetailsInternal)))
            {
                // On failure the name and uid hold whatever the DAL set.
                this.dal.ServiceGroupDetailsGetDetails(out var ret, out var serviceGroupName, out var serviceGroupUid);
                if (ret != null)
                {
                    this.log.TraceErr("Getting ServiceGroupDetails failed with error {0}", ret.ReturnValue);
                    return Tuple.Create(ret, serviceGroupName, serviceGroupUid);
                }

                return Tuple.Create(ReturnRecord.CreateRecord(ReturnCode.NoError), serviceGroupName, serviceGroupUid);
            }
        }

        /// <summary>
        /// Loads the stored configuration service locations and stamps each with fixed interface,
        /// service type and version values. It returns null for a DAL error or an empty list, never
        /// an empty array.
        /// </summary>
        protected ServiceInstance[] GetStoredCSServiceInstances()
        {
            this.dal.ConfigurationServiceLocationGetLocations(out var ret, out var serviceInstances);
            // Callers test for null to learn that nothing usable is stored.
            if (ret != null || serviceInstances == null || serviceInstances.Length == 0)
            {
                return null;
            }

            // Changes the objects returned by the DAL in place.
            foreach (ServiceInstance serviceInstance in serviceInstances)
            {
                serviceInstance.InterfaceType = "InterService";
                serviceInstance.ServiceType = "Config";
                serviceInstance.Version = 2;
            }

            return serviceInstances;
        }

        /// <summary>
        /// Stored locations filtered by zone reachability. When the local zone is the primary zone,
        /// the stored list is returned as is, null included.
        /// </summary>
        protected ServiceInstance[] GetReachableStoredCSServiceInstances()
        {
            ServiceInstance[] configServiceInstances = this.GetStoredCSServiceInstances();

            // Same zone means every stored instance is treated as reachable, so no filtering is
            // done.
            if (configServiceInstances == null || configServiceInstances.Length == 0 || this.ism.LocalZoneUid == this.ism.PrimaryZoneUid)
            {
                return configServiceInstances;
            }

            // For remote zones we only have the FQDN (or in some cases the NetBIOS name and we need to resolve the ServiceAccountSid of
            // every server, so we need to merge some information in here. -- Writing merge methods is lot of work, so instead just grab
            // the registered services and grab the SID from there. This also works to move existing sites into ZONE-Support regardless
            // of which version they were originally installed with.
            var siAddressMap = new Dictionary<string, ServiceInstance>(this.ism.RegisteredServiceInstances.ToDictionary(i => i.Address));
            // Copies the SID from a registered instance with the same address; unmatched instances
            // keep their stored SID.
            foreach (ServiceInstance serviceInstance in configServiceInstances)
            {
                // The registered map was built with ToDictionary, which throws if two registered
                // instances share an address.
                if ((siAddressMap.TryGetValue(serviceInstance.Address, out ServiceInstance siAddressFind)) && (siAddressFind != null))
                {
                    serviceInstance.ServiceAccountSid = siAddressFind.ServiceAccountSid;
                }
            }

            // Filters after the SIDs are filled in, since reachability is decided per SID.
            return this.GetReachableServiceInstances(configServiceInstances);
        }

        /// <summary>
        /// Initializes the ISM with the configuration service group uid and discovery built from
        /// the stored locations. Returns early, leaving the ISM uninitialized, when no group or no
        /// stored location exists.
        /// </summary>
        private void InitializeConfigurationServiceLocations()
        {
            this.log.TraceEntryExit("InitializeConfigurationServiceLocations entry");

            Guid? serviceGroupUid;
            // Configuration services use Guid.Empty rather than the stored group.
            if (this.ism.IsmType == InterServiceManagerType.ConfigService)
            {
                // This needs to be known before Initialize() can be called. It should always be zero for configuration services.
                serviceGroupUid = Guid.Empty;
            }
            else
            {
                // Other services read the configuration service group from the database; a DAL
                // error or a missing value stops here.
                this.dal.ServiceGroupDetailsGetConfigServiceGroup(out var ret, out serviceGroupUid);
                if ((ret != null) || !serviceGroupUid.HasValue)
                {
                    // Nothing to do here if no configuration service installed
                    this.log.TraceErr("InitializeConfigurationServiceLocations: No config service group retrieved.");
                    return;
                }
            }

            // Same null-or-empty rule as GetStoredCSServiceInstances, re-checked here.
            ServiceInstance[] configServiceInstances = this.GetStoredCSServiceInstances();
            if (configServiceInstances == null || !configServiceInstances.Any())
            {
                // Nothing to do here if no configuration service defined
                this.log.TraceErr("InitializeConfigurationServiceLocations: No config services retrieved.");
                return;
            }

            this.log.TraceMsg("InitializeConfigurationServiceLocations: Initializing ISM");
            // Discovery is built from the stored list, so the ISM starts from what the database
            // last recorded.
            IServiceDiscovery serviceDiscovery = this.ism.CreateServiceDiscovery(configServiceInstances);
            this.ism.Initialize(serviceGroupUid.Value, serviceDiscovery);
            this.log.TraceEntryExit("InitializeConfigurationServiceLocations exit");
        }

        /// <summary>
        /// Timer work: when the DAL is active, compares the ISM's current configuration service
        /// list with the stored one and rewrites the stored list if they differ.
        /// </summary>
        private void UpdateConfigurationServiceLocations()
        {
            // The timer does nothing while the DAL is inactive.
            if (this.dal.IsActive)
            {
                // An empty or null ISM list never overwrites the stored locations.
                IEnumerable<ServiceInstance> serviceInstances = this.ism.RetrieveCsServiceInstances();
                if (serviceInstances != null && serviceInstances.Any())
                {
                    ServiceInstance[] storedServiceInstances = this.GetStoredCSServiceInstances();
                    // Except in both directions finds any difference, using ServiceInstance's own
                    // equality: stored {A,B} against current {A,C} differs both ways and triggers
                    // a reset. With nothing stored, nothing is written.
                    if (storedServiceInstances != null && (storedServiceInstances.Except(serviceInstances).Any() || serviceInstances.Except(storedServiceInstances).Any()))
                    {
                        this.ResetConfigurationServiceLocation(serviceInstances);
                    }
                }
            }
        }

        /// <summary>
        /// Timer callback; every exception is traced so none escapes onto the timer thread.
        /// </summary>
        private void TimerFunc(object stateInfo)
        {
            try
            {
                this.UpdateConfigurationServiceLocations();
            }
            catch (Exception e)
            {
                // Only the trace records the failure; the next tick tries again.
                this.log.TraceErr("Unexpected error in configServiceLocationUpdateTimer: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Keeps instances whose service account SID is in the local or primary zone. Each distinct
        /// SID is looked up once, so three instances sharing two SIDs cost two zone lookups. Empty
        /// or null input gives an empty array, not null.
        /// </summary>
        protected ServiceInstance[] GetReachableServiceInstances(ServiceInstance[] serviceInstances)
        {
            // Null and empty input both give an empty array.
            if (serviceInstances == null || serviceInstances.Length == 0)
            {
                return Array.Empty<ServiceInstance>();
            }

            // Instead of looking up zone UIDs just assume that either and configuration service will always be able to talk to itself, and
            // the primary zone is reachable. GetZoneForController itself would NOT be reliable as it only keeps zone identification for
            // CNames, not static Hosts entries.
            var localZoneUid = this.ism.LocalZoneUid;
            // Read once so every SID is compared against the same pair of zones.
            var primaryZoneUid = this.ism.PrimaryZoneUid;
            Guid[] validZones = { localZoneUid, primaryZoneUid };

            // Removes duplicate SIDs before any zone lookup.
            var controllerSidsAll = new HashSet<string>(serviceInstances.Select(si => si.ServiceAccountSid));

            // The search for valid implicit zone might be more expensive
            var allowedControllerSids = new HashSet<string>(controllerSidsAll.Where(ssid => (localZoneUid == primaryZoneUid) || validZones.Contains(this.ism.GetZoneForController(ssid))));
            // Keeps the original order and every instance whose SID was allowed.
            return serviceInstances.Where(si => allowedControllerSids.Contains(si.ServiceAccountSid)).ToArray();
        }
    }
}
