/*
 * Answers generic filtered "get" requests for a service by building queries from a per-operation
 * query schema, and turns stored-procedure result sets into Metadata, ServiceConfigurationData and
 * ServiceInstance objects. Requests enter through CommonGetLogic, pass to the overridable
 * CommonGetLogicDispatcher and then to CommonGetLogicDefault. Exceptions on that path become
 * ReturnRecord error statuses through ConvertExceptionToStatus, which InvokeDalWithErrorHandling
 * also uses for any other DAL operation. Database status, version, schema-script and
 * transaction-provider calls and the DAL lifecycle events are forwarded to a shared ISqlContext.
 * That context is set only by InitializeCommonCmdlets, so it must be called before any forwarding
 * member, IsActive, an event accessor or QuerySchemaProvider is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Events;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>
    /// Subclasses must assign CommonGetSchemas and call InitializeCommonCmdlets before use. They
    /// may override the dispatcher, the schema lookup or the data-store lookup to change how common
    /// gets are resolved.
    /// </summary>
    public abstract class CommonCmdletsDal : CommonCmdletsDalBase, ICommonCmdletsDal
    {
        /// <summary>
        /// Cache for the lazily built provider. It stays null until QuerySchemaProvider is first
        /// read and is never reset afterwards.
        /// </summary>
        private IQuerySchemaProvider querySchemaProvider;
        /// <summary>
        /// Resolved once in the constructor. Supplies ServiceDisplayName for "no database" records
        /// and ServiceRegistryName for exception-derived records.
        /// </summary>
        private readonly IConstants constants;
        /// <summary>
        /// Defaults to Loggers.Cmdlet in the constructor. InitializeCommonCmdlets replaces it with
        /// the supplied logger.
        /// </summary>
        private IFmaLog log;
        private IFmaLog dalLog;
        /// <summary>
        /// Null until InitializeCommonCmdlets runs. Almost every public member dereferences it.
        /// </summary>
        private ISqlContext sqlContext;

        protected IQuerySchemaProvider QuerySchemaProvider
        {
            get
            {
                // Built on first read and reused after that. The lambda calls the virtual
                // CommonGetQuerySchema, so subclass overrides are honoured for every schema
                // lookup. Reading this before InitializeCommonCmdlets dereferences a null
                // sqlContext.
                return querySchemaProvider ?? (querySchemaProvider = new QuerySchemaProvider((c, d) => CommonGetQuerySchema(c, d), sqlContext.DelegatedAdminProvider));
            }
        }

        /// <summary>
        /// Must be assigned before GetDataStore or CommonGetQuerySchema is reached, because both
        /// call into it without a null check.
        /// </summary>
        protected CommonGetSchemas CommonGetSchemas { get; set; }

        /// <summary>
        /// The returned name selects which transaction provider CommonGetLogicDefault queries, so
        /// different operations can target different databases.
        /// </summary>
        protected virtual string GetDataStore(string operationName)
        {
            return CommonGetSchemas.GetDataStore(operationName);
        }

        /// <summary>
        /// Invoked lazily by QuerySchemaProvider whenever the filtering logic needs the schema for
        /// an operation, not once per class.
        /// </summary>
        protected virtual IQuerySchema CommonGetQuerySchema(string operationName, IDelegatedAdminProvider delegatedAdminProvider)
        {
            return CommonGetSchemas.GetSchema(operationName, delegatedAdminProvider);
        }
        /// <summary>
        /// Convenience overload that passes null extensionData. The default dispatcher ignores
        /// extensionData anyway.
        /// </summary>
        public ReturnRecord CommonGetLogic(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, out int totalAvailableResultCount, out object[] records)
        {
            return CommonGetLogic(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, null,
                out totalAvailableResultCount, out records);
        }
        /// <summary>
        /// Outer entry point that never lets an exception escape, with one exception: a wrapped
        /// LoggingAccessException is rethrown unwrapped. Every other failure comes back as an error
        /// ReturnRecord with an empty records array.
        /// </summary>
        public ReturnRecord CommonGetLogic(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, object[] extensionData, out int totalAvailableResultCount, out object[] records)
        {
            try
            {
                return CommonGetLogicDispatcher(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, extensionData, out totalAvailableResultCount, out records);
            }
            catch (Exception ex)
            {
                // If a logging access exception occurs, we rethrow this error as a plain LoggingAccessException
                if (ex.InnerException is LoggingAccessException)
                {
                    // ExceptionDispatchInfo rethrows the inner exception with its original stack
                    // trace intact. Callers therefore see the LoggingAccessException itself rather
                    // than its wrapper, and the conversion below never runs for it.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                FilteringLog.Log.TraceErr("CommonGetLogic: Unexpected exception {0}", ex);
                // On an exception the count is -1 rather than the 0 the default path starts with.
                // Callers can tell a failed query from an empty result this way.
                totalAvailableResultCount = -1;
                records = new object[0];
                string errorHint;
                // ConvertExceptionToStatus may already have added items; the registry name and
                // hint are appended after them. For example, an InvalidOperationException with
                // message "m" yields UnknownError with FormatItems ["m", registry name,
                // "InvalidOperationException"].
                var result = ConvertExceptionToStatus(ex, out errorHint);
                result.FormatItems.Add(constants.ServiceRegistryName);
                result.FormatItems.Add(errorHint);
                return result;
            }
        }

        /// <summary>
        /// Dispatcher for the common get operation being called. Default implementation calls the default implementation.
        /// Override in subclasses to add custom functionality.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <param name="arguments">Contains all the selector/criteria that the common get LogicOp will use to figure out
        /// which rows to return
        /// </param>
        /// <param name="groupByProperty">String representation for the column name by which the result needs to be grouped.</param>
        /// <param name="gettableScopeIds">Scope Ids user has access to and hence, only rows from these scopes should
        /// be returned.
        /// </param>
        /// <param name="skip">Number of rows to skip</param>
        /// <param name="maximumResultCount">Maximum number of rows returned in result set.</param>
        /// <param name="returnTotalAvailableResultCount">Indicates whether the query requests total available result count (in the absence of $skip & $top).</param>
        /// <param name="extensionData">Holds extra client information</param>
        /// <param name="totalAvailableResultCount">out parameter containing count of records matching passed in criteria</param>
        /// <param name="records">Records retrieved</param>
        /// <returns>Return record status</returns>
        protected virtual ReturnRecord CommonGetLogicDispatcher(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, object[] extensionData, out int totalAvailableResultCount, out object[] records)
        {
            // The default ignores extensionData. An override that needs the client's extra data
            // must handle it itself.
            return CommonGetLogicDefault(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, out totalAvailableResultCount, out records);
        }

        /// <summary>
        /// Default implementation of the common getLogic operaiton. This generates the appropriate filtered query based
        /// on the query schema and returns the matching rows.
        /// </summary>
        /// <param name="operationName">Name of the operation.</param>
        /// <param name="arguments">Contains all the selector/criteria that the common get LogicOp will use to figure out
        /// which rows to return
        /// </param>
        /// <param name="groupByProperty">String representation for the column name by which the result needs to be grouped.</param>
        /// <param name="gettableScopeIds">Scope Ids user has access to and hence, only rows from these scopes should
        /// be returned.
        /// </param>
        /// <param name="skip">Number of rows to skip</param>
        /// <param name="maximumResultCount">Maximum number of rows returned in result set.</param>
        /// <param name="returnTotalAvailableResultCount">Indicates whether the query requests total available result count (in the absence of $skip & $top).</param>
        /// <param name="totalAvailableResultCount">Total available result count (only if requested in the query).</param>
        /// <param name="records">Records retrieved</param>
        /// <returns>Return record status</returns>
        protected virtual ReturnRecord CommonGetLogicDefault(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, out int totalAvailableResultCount, out object[] records)
        {
            // The outputs are assigned first so that every early return leaves an empty records
            // array and a count of 0.
            records = new object[0];
            totalAvailableResultCount = 0;
            // The data store is resolved before the activity check. GetDataStore therefore runs,
            // and any exception it throws reaches CommonGetLogic's handler, even when the database
            // is not configured.
            var dataStore = GetDataStore(operationName);

            // IsActive reads sqlContext, so an unconfigured database is reported as
            // NoAdminDatabase instead of being queried.
            if (!IsActive)
            {
                log.TraceErr("The database for the service is not configured.");
                var record = ReturnRecord.CreateRecord(ReturnCode.NoAdminDatabase);
                record.FormatItems.Add(constants.ServiceDisplayName);
                return record;
            }

            // Reading the property here also triggers the lazy creation of the provider.
            if (QuerySchemaProvider == null)
            {
                log.TraceErr("The database QuerySchemaProvider for the service is not configured.");
                var record = ReturnRecord.CreateRecord(ReturnCode.NullObject);
                record.FormatItems.Add("QuerySchemaProvider");
                record.FormatItems.Add("null");
                return record;
            }

            try
            {
                // GetCommon fills the count and the records through ref parameters and returns a
                // FilteringStatus. An unrecognised status makes ToReturnRecordStatus throw
                // ArgumentOutOfRangeException, which is not caught here. It surfaces in
                // CommonGetLogic as UnknownError.
                return ToReturnRecordStatus(FilteringLogic.GetCommon(QuerySchemaProvider,
                    sqlContext.GetTransactionProvider(dataStore), operationName, arguments, groupByProperty, gettableScopeIds, skip,
                    maximumResultCount, returnTotalAvailableResultCount, ref totalAvailableResultCount, ref records));
            }
            catch (FilteringException filteringException)
            {
                // Only FilteringException is turned into InvalidFilterCriteria, with its message
                // as the single format item. Any other exception propagates to CommonGetLogic.
                var record = ReturnRecord.CreateRecord(ReturnCode.InvalidFilterCriteria);
                record.FormatItems.Add(filteringException.Message);
                return record;
            }
        }

        /// <summary>
        /// Converts a FilteringStatus return status to a ReturnRecord.
        /// </summary>
        /// <param name="status">The status to convert.</param>
        /// <returns>The converted ReturnRecord.</returns>
        private static ReturnRecord ToReturnRecordStatus(FilteringStatus status)
        {
            // Only three statuses are mapped. RequestedEnumerationNotSupported becomes
            // RequestedQueryNotSupported, and every other value is logged with its numeric value
            // and then rejected.
            switch (status)
            {
                case FilteringStatus.Success:
                    return ReturnRecord.CreateRecord(ReturnCode.Success);

                case FilteringStatus.NoScopesAccessible:
                    return ReturnRecord.CreateRecord(ReturnCode.NoScopesAccessible);

                case FilteringStatus.RequestedEnumerationNotSupported:
                    return ReturnRecord.CreateRecord(ReturnCode.RequestedQueryNotSupported);

                default:
                    FilteringLog.Log.TraceErr("Unexpected FilteringStatus {0} ({1})", status, (int)status);
                    throw new ArgumentOutOfRangeException("status");
            }
        }

        /// <summary>
        /// Forwards GetDalStatus call
        /// </summary>
        /// <param name="dataStore"></param>
        /// <param name="errorData"></param>
        /// <returns></returns>
        public ServiceStatus GetDalStatus(string dataStore, out Dictionary<string, string> errorData)
        {
            // Pure pass-through. errorData is whatever the context produces.
            return sqlContext.GetDalStatus(dataStore, out errorData);
        }

        /// <summary>
        /// Forwards TestDalConnection call
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="dataStore"></param>
        /// <param name="returnExtraDatabaseData"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public ServiceStatus TestDalConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out Dictionary<string, string> extraData)
        {
            // Pass-through to the context with the caller-supplied connection string. Nothing here
            // validates or alters it.
            return sqlContext.TestDalConnection(connectionString, dataStore, returnExtraDatabaseData, out extraData);
        }

        /// <summary>
        /// Expects the stored procedure to return exactly two rows, the old value first and the new
        /// value second. Any other row count leaves both outputs null but still returns the
        /// procedure's return code.
        /// </summary>
        protected override SqlReturnCode TaskSetMetadataReader(FenvavelTx transaction, out Metadata oldMetadata, out Metadata newMetadata, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            oldMetadata = newMetadata = null;
            // ConvertReaderToObject closes the reader before the return parameter's Value is read
            // on the following lines.
            var metadataObjects = ConvertReaderToObject(storedProcedureResultSets, ConstructMetadataObject);
            if (metadataObjects != null && metadataObjects.Count == 2)
            {
                oldMetadata = metadataObjects[0];
                newMetadata = metadataObjects[1];
            }
            // The cast unboxes directly into SqlReturnCode, so Value must be a boxed integer of
            // the enum's underlying type. A DBNull here throws InvalidCastException.
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// Expects exactly one row, the removed value. Zero rows or more than one leaves
        /// oldMetadata null.
        /// </summary>
        protected override SqlReturnCode TaskRemoveMetadataReader(FenvavelTx transaction, out Metadata oldMetadata, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            oldMetadata = null;
            var metadataObjects = ConvertReaderToObject(storedProcedureResultSets, ConstructMetadataObject);
            if (metadataObjects != null && metadataObjects.Count == 1)
            {
                oldMetadata = metadataObjects[0];
            }
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// No return parameter is consulted; the result is always Success. The list is copied into
        /// an array, which is empty when the procedure returned no rows.
        /// </summary>
        protected override SqlReturnCode TaskGetMetadataReader(FenvavelTx transaction, out Metadata[] results, DbDataReader storedProcedureResultSets)
        {
            results = new List<Metadata>(ConvertReaderToObject(storedProcedureResultSets, ConstructMetadataObject)).ToArray();
            return SqlReturnCode.Success;
        }

        /// <summary>
        /// Workflow metadata follows exactly the same two-row rule as task metadata.
        /// </summary>
        protected override SqlReturnCode WorkflowSetMetadataReader(FenvavelTx transaction, out Metadata oldMetadata, out Metadata newMetadata, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            return TaskSetMetadataReader(transaction, out oldMetadata, out newMetadata, storedProcedureResultSets, storedProcedureReturnValue);
        }

        /// <summary>
        /// Same one-row rule as TaskRemoveMetadataReader.
        /// </summary>
        protected override SqlReturnCode WorkflowRemoveMetadataReader(FenvavelTx transaction, out Metadata oldMetadata, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            return TaskRemoveMetadataReader(transaction, out oldMetadata, storedProcedureResultSets, storedProcedureReturnValue);
        }

        /// <summary>
        /// Same all-rows conversion as TaskGetMetadataReader, always reporting Success.
        /// </summary>
        protected override SqlReturnCode WorkflowGetMetadataReader(FenvavelTx transaction, out Metadata[] results, DbDataReader storedProcedureResultSets)
        {
            return TaskGetMetadataReader(transaction, out results, storedProcedureResultSets);
        }

        /// <summary>
        /// Same two-row old/new convention as the metadata readers. The lambda ignores its
        /// parameter and reads the captured reader, which is the same object, from the "Name" and
        /// "Value" columns; a DBNull in either fails the string cast.
        /// </summary>
        protected override SqlReturnCode SetServiceConfigurationDataReader(FenvavelTx transaction, out ServiceConfigurationData oldData, out ServiceConfigurationData newData, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            oldData = newData = null;
            var serviceConfigurationDataObjects = ConvertReaderToObject(storedProcedureResultSets,
                x => new ServiceConfigurationData
                {
                    Name = (string)storedProcedureResultSets["Name"],
                    Value = (string)storedProcedureResultSets["Value"]
                });
            // Exactly two rows means old and new data were returned. Any other count leaves both
            // null.
            if (serviceConfigurationDataObjects != null && serviceConfigurationDataObjects.Count == 2)
            {
                oldData = serviceConfigurationDataObjects[0];
                newData = serviceConfigurationDataObjects[1];
            }
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// A single row is the removed configuration entry. Otherwise oldData stays null and only
        /// the return code reports the outcome.
        /// </summary>
        protected override SqlReturnCode RemoveServiceConfigurationDataReader(FenvavelTx transaction, out ServiceConfigurationData oldData, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            oldData = null;
            var serviceConfigurationDataObjects = ConvertReaderToObject(storedProcedureResultSets,
                x => new ServiceConfigurationData
                {
                    Name = (string)storedProcedureResultSets["Name"],
                    Value = (string)storedProcedureResultSets["Value"]
                });
            if (serviceConfigurationDataObjects != null && serviceConfigurationDataObjects.Count == 1)
            {
                oldData = serviceConfigurationDataObjects[0];
            }
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// Only loggers and constants get defaults here. sqlContext stays null until
        /// InitializeCommonCmdlets.
        /// </summary>
        protected CommonCmdletsDal()
        {
            constants = TypeResolver<IConstants>.Instance;
            log = Loggers.Cmdlet;
            dalLog = Loggers.Dal;
        }

        /// <summary>
        /// Must be called before the instance is used. Calling it again swaps the context, but
        /// event handlers already added through the accessors below stay on the old context.
        /// </summary>
        protected void InitializeCommonCmdlets(ISqlContext sqlContext, IFmaLog inLogger, IFmaLog inDalLog)
        {
            this.sqlContext = sqlContext;
            log = inLogger;
            dalLog = inDalLog;
        }
        /// <summary>
        /// Exposes the DAL logger to the base class, which is Loggers.Dal unless
        /// InitializeCommonCmdlets supplied another.
        /// </summary>
        protected override IFmaLog DalLog
        {
            get { return dalLog; }
        }

        /// <summary>
        /// Return transaction provider for service
        /// </summary>
        protected override IFenvavelTxProvider TransactionProvider
        {
            // Always uses the "Site" data store. CommonGetLogicDefault instead picks its store per
            // operation through GetDataStore.
            get { return GetTransactionProvider("Site"); }
        }

        public bool IsActive
        {
            // Live read from the context on every access, not cached. It throws if
            // InitializeCommonCmdlets has not run.
            get { return sqlContext.IsActive; }
        }

        /// <summary>
        /// Subscriptions are stored on sqlContext, not on this object, so the context decides when
        /// and with what sender handlers run.
        /// </summary>
        public event EventHandler<EventArgs> DalStarted
        {
            add { sqlContext.DalStarted += value; }
            remove { sqlContext.DalStarted -= value; }
        }

        /// <summary>
        /// Forwarded the same way as DalStarted. Subscribing before the context is set throws.
        /// </summary>
        public event EventHandler<DalStoppedEventArgs> DalStopped
        {
            add { sqlContext.DalStopped += value; }
            remove { sqlContext.DalStopped -= value; }
        }

        /// <summary>
        /// Forwarded to the context like the other DAL lifecycle events.
        /// </summary>
        public event EventHandler<EventArgs> DalHeartbeat
        {
            add { sqlContext.DalHeartbeat += value; }
            remove { sqlContext.DalHeartbeat -= value; }
        }

        /// <summary>
        /// Returns transaction provider based on dataStore
        /// </summary>
        /// <param name="dataStore">fma database in which information need to be fetched</param>
        public IFenvavelTxProvider GetTransactionProvider(string dataStore)
        {
            // Same lookup CommonGetLogicDefault uses with the operation's data store.
            return sqlContext.GetTransactionProvider(dataStore);
        }

        /// <summary>
        /// forwards GetPossibleDBVersions calls
        /// </summary>
        /// <param name="includeCurrent"></param>
        /// <param name="includeUpgrades"></param>
        /// <param name="includeDowngrades"></param>
        /// <param name="includeUnreachable"></param>
        /// <param name="dataStore"></param>
        /// <returns></returns>
        public System.Version[] GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore)
        {
            // Filtering by the four flags is done entirely by the context for the given data
            // store.
            return sqlContext.GetPossibleDBVersions(includeCurrent, includeUpgrades, includeDowngrades, includeUnreachable, dataStore);
        }

        /// <summary>
        /// Forwards call to GetSchemaUpdateScript
        /// </summary>
        /// <param name="serviceInstanceName"></param>
        /// <param name="databaseName"></param>
        /// <param name="targetVersion"></param>
        /// <param name="dataStore"></param>
        /// <param name="needsExclusive"></param>
        /// <param name="canUndo"></param>
        /// <returns></returns>
        public string GetSchemaUpdateScript(string serviceInstanceName, string databaseName, System.Version targetVersion, string dataStore, out bool needsExclusive, out bool canUndo)
        {
            // The script and both flags come straight from the context. This class does not
            // inspect them.
            return sqlContext.GetSchemaUpdateScript(serviceInstanceName, databaseName, targetVersion, dataStore, out needsExclusive, out canUndo);
        }

        /// <summary>
        /// Adapts a void operation to the generic helper by returning a dummy 0. The caller only
        /// learns the outcome from returnRecord, which is null on success.
        /// </summary>
        public void InvokeDalWithErrorHandlingVoid(out ReturnRecord returnRecord, Action operation)
        {
            InvokeDalWithErrorHandling(out returnRecord, () =>
            {
                operation();
                return 0;
            }, 0);
        }

        /// <summary>
        /// Invokes operation in the DAL, taking care of returning an appropriate error or setting the output record.
        /// Returns aggregated data.
        /// </summary>
        /// <param name="returnRecord">The return record that will be set.</param>
        /// <param name="operation">The operation to perform.</param>
        /// <param name="fallback">The result to return if an error occurs.</param>
        /// <returns>The result of calling operation, or fallback in case of error.</returns>
        public T InvokeDalWithErrorHandling<T>(out ReturnRecord returnRecord, Func<T> operation, T fallback)
        {
            try
            {
                // A null returnRecord means success. It stays null only when operation completes
                // without throwing.
                returnRecord = null;

                // operation runs only when the database is active. Anything it throws is caught
                // below and converted instead of propagating.
                if (IsActive)
                {
                    return operation();
                }

                // Mirrors the inactive branch of CommonGetLogicDefault: NoAdminDatabase with the
                // display name as its format item.
                log.TraceErr("The database for the service is not configured.");
                returnRecord = ReturnRecord.CreateRecord(ReturnCode.NoAdminDatabase);
                returnRecord.FormatItems.Add(constants.ServiceDisplayName);
                return fallback;
            }
            catch (Exception ex)
            {
                string errorHint;
                // Same format-item order as CommonGetLogic: items added by the conversion first,
                // then the registry name, then the exception type name.
                returnRecord = ConvertExceptionToStatus(ex, out errorHint);
                returnRecord.FormatItems.Add(constants.ServiceRegistryName);
                returnRecord.FormatItems.Add(errorHint);
                return fallback;
            }
        }

        /// <summary>
        /// Converts the database results to the appropriate return record object.
        /// </summary>
        /// <typeparam name="T">The destination type of the conversion. Must be one of MetadataObject.</typeparam>
        /// <param name="storedProcedureResultSets">Reads the database results.</param>
        /// <param name="constructMethod">The method to use to construct an object of type T.</param>
        /// <returns>The object containing the converted database results</returns>
        protected static IList<T> ConvertReaderToObject<T>(DbDataReader storedProcedureResultSets, Func<DbDataReader, T> constructMethod)
        {
            // Reads every row of the current result set only; Close discards any further result
            // sets. An empty result yields an empty list, never null.
            IList<T> returnRecord = new List<T>();
            while (storedProcedureResultSets.Read())
            {
                returnRecord.Add(constructMethod(storedProcedureResultSets));
            }
            // The reader is closed here so that callers can read the stored procedure's return
            // parameter afterwards.
            storedProcedureResultSets.Close();
            return returnRecord;
        }

        /// <summary>
        /// Converts a System Exception to a return status. Also logs the exception if necessary.
        /// </summary>
        /// <param name="ex">The exception to convert.</param>
        /// <param name="errorHint"> A short name for the error. Must not contain spaces, punctuations or any special characters. </param>
        /// <returns>The status representing the exception.</returns>
        protected ReturnRecord ConvertExceptionToStatus(Exception ex, out string errorHint)
        {
            log.TraceErr("Converting to a return code, an exception of type: {0} and message: {1}.", ex.GetType(), ex.Message);
            var exceptionType = ex.GetType();

            log.TraceErr("The exception name is {0}", exceptionType.Name);
            // The hint is the unqualified type name, such as "DALDuplicateRecordException", with
            // no namespace.
            errorHint = exceptionType.Name;

            ReturnRecord returnRecord;

            // Both casts are done up front. The branches are tested in order and the first match
            // wins, so the specific DAL types are checked before the general DALException and the
            // final catch-all.
            var controllerNameLookupException = ex as DALControllerNameLookupException;
            var dataStoreException = ex as DALDataStoreException;
            if (controllerNameLookupException != null)
            {
                // Carries the controller SID and the inner failure's type and message as
                // structured data rather than format items.
                var controllerNameLookupData = new Dictionary<string, string>
                {
                    { "ControllerSid", controllerNameLookupException.ControllerSid },
                    { "ExceptionType", controllerNameLookupException.ExceptionType },
                    { "ExceptionMessage", controllerNameLookupException.ExceptionMessage }
                };
                returnRecord = ReturnRecord.CreateRecord(ReturnCode.ControllerNameLookupFailed, controllerNameLookupData);
            }
            else if (dataStoreException != null)
            {
                log.TraceMsg("Failed with data store exception: {0}", ex);
                // The SQL error number is formatted with the invariant culture. The connection
                // string is passed through ConnectionStringForTracing before it is placed in the
                // record.
                var dataStoreExceptionData = new Dictionary<string, string>
                {
                    { "SqlErrorText", dataStoreException.SqlErrorText },
                    { "SqlErrorNumber", Convert.ToString(dataStoreException.SqlErrorNumber, CultureInfo.InvariantCulture) },
                    { "ConnectionString", SqlUtils.ConnectionStringForTracing(dataStoreException.ConnectionString) },
                    { "DataSource", dataStoreException.DataSource }
                };
                returnRecord = ReturnRecord.CreateRecord(ReturnCode.DataStoreAccessError, dataStoreExceptionData);
            }
            else if (ex is DALDuplicateRecordException)
            {
                log.TraceMsg("Failed with duplicate record exception: {0}", ex);
                returnRecord = ReturnRecord.CreateRecord(ReturnCode.DuplicateRecord);
            }
            else if (ex is DALException)
            {
                // Any other DAL exception maps to the same DataStoreAccessError as a data-store
                // exception, but without the SQL details.
                log.TraceMsg("Failed with unhandled DAL exception: {0}", ex);
                returnRecord = ReturnRecord.CreateRecord(ReturnCode.DataStoreAccessError);
            }
            else
            {
                // Only this branch keeps the full exception text, in OtherData["Exception"], and
                // adds the message as the first format item.
                log.TraceMsg("Failed with unexpected exception: {0}", ex);
                returnRecord = ReturnRecord.CreateRecord(ReturnCode.UnknownError);
                returnRecord.OtherData["Exception"] = ex.ToString();
                returnRecord.FormatItems.Add(ex.Message);
            }

            return returnRecord;
        }

        /// <summary>
        /// Reads the "Property" and "value" columns of the current row. A DBNull in either fails
        /// the string cast.
        /// </summary>
        protected static Metadata ConstructMetadataObject(DbDataReader storedProcedureResultSets)
        {
            return new Metadata
            {
                Property = (string)storedProcedureResultSets["Property"],
                Value = (string)storedProcedureResultSets["value"]
            };
        }

        /// <summary>
        /// Service-level variant of the same two-row convention used by TaskSetMetadataReader.
        /// </summary>
        protected override SqlReturnCode ServiceSetMetadataReader(FenvavelTx transaction, out Metadata oldMetadata, out Metadata newMetadata, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            oldMetadata = newMetadata = null;
            var metadataObjects = ConvertReaderToObject(storedProcedureResultSets, ConstructMetadataObject);
            if (metadataObjects != null && metadataObjects.Count == 2)
            {
                oldMetadata = metadataObjects[0];
                newMetadata = metadataObjects[1];
            }
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// Service-level variant of the one-row removal convention.
        /// </summary>
        protected override SqlReturnCode ServiceRemoveMetadataReader(FenvavelTx transaction, out Metadata oldMetadata, DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            oldMetadata = null;
            var metadataObjects = ConvertReaderToObject(storedProcedureResultSets, ConstructMetadataObject);
            if (metadataObjects != null && metadataObjects.Count == 1)
            {
                oldMetadata = metadataObjects[0];
            }
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// Converts all returned rows and always reports Success, as the task and workflow variants
        /// do.
        /// </summary>
        protected override SqlReturnCode ServiceGetMetadataReader(FenvavelTx transaction, out Metadata[] results, DbDataReader storedProcedureResultSets)
        {
            results = new List<Metadata>(ConvertReaderToObject(storedProcedureResultSets, ConstructMetadataObject)).ToArray();
            return SqlReturnCode.Success;
        }

        /// <summary>
        /// Event raised when the service group membership is reset.
        /// </summary>
        public event EventHandler<EventArgs> ServiceGroupMembershipReset;

        public void OnServiceGroupMembershipReset()
        {
            // Raised with this object as sender and EventArgs.Empty as arguments.
            ServiceGroupMembershipReset.Fire(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns one ServiceInstance per row, or an empty array when no rows come back, together
        /// with the procedure's return code.
        /// </summary>
        protected override SqlReturnCode ConfigurationServiceLocationGetLocationsReader(FenvavelTx transaction, out ServiceInstance[] configServiceInstances,
            DbDataReader storedProcedureResultSets, DbParameter storedProcedureReturnValue)
        {
            configServiceInstances = new ServiceInstance[0];
            var serviceConfigurationObjects = ConvertReaderToObject(storedProcedureResultSets, ConstructServiceInstanceObject);
            if (serviceConfigurationObjects != null)
            {
                // Copies the list into an array of the same length, preserving row order.
                configServiceInstances = new ServiceInstance[serviceConfigurationObjects.Count];
                for (int i = 0; i < serviceConfigurationObjects.Count; i++)
                {
                    configServiceInstances[i] = serviceConfigurationObjects[i];
                }
            }
            return (SqlReturnCode)storedProcedureReturnValue.Value;
        }

        /// <summary>
        /// Maps result column names, compared case-insensitively, to setters on ServiceInstance.
        /// Columns without an entry are ignored, and entries whose column is absent leave the
        /// property as the new ServiceInstance had it.
        /// </summary>
        private static readonly Dictionary<string, Action<ServiceInstance, object>> serviceInstanceColumnConversionCommands = new Dictionary<string, Action<ServiceInstance, object>>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "ServiceInstanceUid", (serviceInstance, columnVal) =>
                {
                    // Each setter casts the raw column value. A DBNull or a different database
                    // type in that column throws InvalidCastException.
                    serviceInstance.ServiceInstanceUid = (Guid)columnVal;
                }
            },
            {
                "Address", (serviceInstance, columnVal) =>
                {
                    serviceInstance.Address = (string)columnVal;
                }
            },
            {
                "Binding", (serviceInstance, columnVal) =>
                {
                    serviceInstance.Binding = (string)columnVal;
                }
            },
            {
                "Version", (serviceInstance, columnVal) =>
                {
                    // Version is unboxed as int, so the column must be a 32-bit integer; a bigint
                    // or smallint column would fail the cast.
                    serviceInstance.Version = (int)columnVal;
                }
            },
            {
                "InterfaceType", (serviceInstance, columnVal) =>
                {
                    serviceInstance.InterfaceType = (string)columnVal;
                }
            },
            {
                "ServiceGroupName", (serviceInstance, columnVal) =>
                {
                    serviceInstance.ServiceGroupName = (string)columnVal;
                }
            },
            {
                "ServiceGroupUid", (serviceInstance, columnVal) =>
                {
                    serviceInstance.ServiceGroupUid = (Guid)columnVal;
                }
            },
            {
                "ServiceAccount", (serviceInstance, columnVal) =>
                {
                    serviceInstance.ServiceAccount = (string)columnVal;
                }
            },
            {
                "ServiceAccountSid", (serviceInstance, columnVal) =>
                {
                    serviceInstance.ServiceAccountSid = (string)columnVal;
                }
            },
        };

        /// <summary>
        /// Walks the row's columns by position and applies the setter whose name matches. For
        /// columns "ADDRESS", "Binding" and "Extra", Address and Binding are set and "Extra" is
        /// skipped.
        /// </summary>
        private static ServiceInstance ConstructServiceInstanceObject(DbDataReader storedProcedureResultSets)
        {
            var serviceInstance = new ServiceInstance();

            for (int i = 0; i < storedProcedureResultSets.FieldCount; i++)
            {
                var name = storedProcedureResultSets.GetName(i);
                Action<ServiceInstance, object> method;

                if (serviceInstanceColumnConversionCommands.TryGetValue(name, out method))
                {
                    method(serviceInstance, storedProcedureResultSets.GetValue(i));
                }
            }
            return serviceInstance;
        }
    }
}
