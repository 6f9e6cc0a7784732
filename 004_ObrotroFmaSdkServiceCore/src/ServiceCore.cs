namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;
    using System.Threading;

    using Obrotro.ConfigurationLogging.Client;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.ServiceCommon.Settings;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    #region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
    /// <summary>
    /// The <see cref="ServiceCore"/> class is a concrete implementation of
    /// <see cref="ICommonCmdlets"/> that is designed to be the base class
    /// for the Service-specific implementation of <see cref="ICommonCmdlets"/>.
    /// </summary>
    public abstract partial class ServiceCore : ICommonCmdlets
    {
        #region DataMembers

        /// <summary>
        /// By default this deprecatedAdmin should not be used, because it is only populated in the
        /// case that the VirtualSiteManager is not being used, as is the case in the current MCS platform.
        /// As a result the Admin property must be used in nearly all cases.
        /// After the MCS platform has been removed and all services are confirmed to be in a virtual environment
        /// The deprecatedAdmin field and objects can be removed.
        /// </summary>
        private readonly IDelegatedAdminProvider deprecatedAdmin;

        /// <summary>
        /// By default this deprecatedLogic should not be used, because it is only populated in the
        /// case that the VirtualSiteManager is not being used, as is the case in the current MCS platform.
        /// As a result the Logic property must be used in nearly all cases.
        /// After the MCS platform has been removed and all services are confirmed to be in a virtual environment
        /// The deprecatedLogic field and objects can be removed.
        /// </summary>
        private readonly ICommonCmdletsLogic deprecatedLogic;

        /// <summary>
        /// By default this deprecatedCoreLogic should not be used, because it is only populated in the
        /// case that the VirtualSiteManager is not being used, as is the case in the current MCS platform.
        /// As a result the CoreLogic property must be used in nearly all cases.
        /// After the MCS platform has been removed and all services are confirmed to be in a virtual environment
        /// The deprecatedCoreLogic field and objects can be removed.
        /// </summary>
        private readonly IServiceCoreLogic deprecatedCoreLogic;

        /// <summary>
        /// The logger used to log messages.
        /// </summary>
        private readonly IFmaLog log = Loggers.Base;

        /// <summary>
        /// Used to lock SetDBConnection.
        /// </summary>
        private int configureLock;

        /// <summary>
        /// The event log
        /// </summary>
        private readonly IEventLog events;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceCore">ServiceCore</see> class.
        /// </summary>
        protected ServiceCore()
        {
            events = TypeResolver<IEventLog>.Instance;

            if (!VirtualSiteManager.InUse)
            {
                // If the VirtualSiteManager is in use then we don't need to initialized the admin and logic fields.
                // This is because VirtualSiteManager will initialize the ServiceCore with the interfaces
                // dedicated to the virtual site the request is coming from.
                // However if the VirtualSiteManager is not in use then we need to have a default set of
                // objects to use.
                deprecatedAdmin = TypeResolver<IDelegatedAdminProvider>.Instance;
                deprecatedLogic = TypeResolver<ICommonCmdletsLogic>.Instance;
                deprecatedCoreLogic = TypeResolver<IServiceCoreLogic>.Instance;
            }
        }


        /// <summary>
        /// Gets the admin interface.
        /// </summary>
        /// <value>
        /// The admin.
        /// </value>
        private IDelegatedAdminProvider Admin
        {
            get
            {
                if (VirtualSiteManager.InUse)
                {
                    // Get the ServiceCoreVirtualSiteContext context object which has access to the admin object.
                    ServiceCoreVirtualSiteContext context =
                        VirtualSiteManager.GetCallersVirtualSiteContext<ServiceCoreVirtualSiteContext>(false);
                    return context.Admin;
                }
                return deprecatedAdmin;
            }
        }

        /// <summary>
        /// Gets the logic interface.
        /// </summary>
        /// <value>
        /// The logic.
        /// </value>
        private ICommonCmdletsLogic Logic
        {
            get
            {
                if (VirtualSiteManager.InUse)
                {
                    // Get the ServiceCoreVirtualSiteContext context object which has access to the logic object.
                    ServiceCoreVirtualSiteContext context =
                        VirtualSiteManager.GetCallersVirtualSiteContext<ServiceCoreVirtualSiteContext>(false);
                    return context.Logic;
                }
                return deprecatedLogic;
            }
        }

        /// <summary>
        /// Gets the core logic interface
        /// </summary>
        /// <value>
        /// The core logic.
        /// </value>
        private IServiceCoreLogic CoreLogic
        {
            get
            {
                if (VirtualSiteManager.InUse)
                {
                    // Get the ServiceCoreVirtualSiteContext context object which has access to the core logic object.
                    ServiceCoreVirtualSiteContext context =
                        VirtualSiteManager.GetCallersVirtualSiteContext<ServiceCoreVirtualSiteContext>(false);
                    return context.CoreLogic;
                }
                return deprecatedCoreLogic;
            }
        }

        #endregion

        /// <summary>
        /// Gets the db connection.
        /// </summary>
        /// <param name="dataStore">The data store.</param>
        /// <param name="connectionString">The default connectionString.</param>
        /// <returns>A return record</returns>
        public ReturnRecord GetDBConnection(string dataStore, out string connectionString)
        {
            connectionString = null;
            var result = CheckedCall(
                "GetDBConnection",
                () =>
                    {
                        Admin.DemandPermission("GetDBConnection", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
                        string connection;
                        var retRec = Logic.GetDBConnection(dataStore, out connection);
                        return new Tuple<ReturnRecord, string>(retRec, connection);
                    },
                retRec => new Tuple<ReturnRecord, string>(retRec, null),
                ReturnCode.DatabaseError);

            if (result.Item1.IsSuccess)
            {
                connectionString = result.Item2 ?? string.Empty;
            }

            return result.Item1;
        }

        /// <summary>
        /// Gets the DB change script and associated flags.
        /// </summary>
        /// <param name="databaseName">The database name.</param>
        /// <param name="targetVersion">The targeted version.</param>
        /// <param name="dataStore">The data store.</param>
        /// <param name="script">The database change script.</param>
        /// <param name="needsExclusive">True if service will need to be disabled for the given change to occur.</param>
        /// <param name="canUndo">True if the operation is reversible.</param>
        /// <returns>A return record</returns>
        public ReturnRecord GetDBVersionChangeScript(string databaseName, Version targetVersion, string dataStore, out string script, out bool needsExclusive, out bool canUndo)
        {
            string scriptTemp = null;
            bool needsExclusiveTemp = false;
            bool canUndoTemp = false;
            ReturnRecord retRec = CheckedCall(
                "GetDBVersionChangeScript",
                delegate
                {
                    Admin.DemandPermission("GetDBVersionChangeScript", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Registering);
                    return Logic.GetDBVersionChangeScript(databaseName, targetVersion, dataStore, out scriptTemp, out needsExclusiveTemp, out canUndoTemp);
                },
                retRecord => retRecord,
                ReturnCode.DatabaseError);
            script = scriptTemp;
            needsExclusive = needsExclusiveTemp;
            canUndo = canUndoTemp;
            return retRec;
        }

        /// <summary>
        /// Gets the possible DB versions of all known databases.
        /// </summary>
        /// <param name="includeCurrent">if set to <c>true</c> include current versions.</param>
        /// <param name="includeUpgrades">if set to <c>true</c> include upgraded versions.</param>
        /// <param name="includeDowngrades">if set to <c>true</c> include downgraded versions.</param>
        /// <param name="includeUnreachable">if set to <c>true</c> include unreachable versions.</param>
        /// <param name="dataStore">Target Datastore from which to fetch the DB versions.</param>
        /// <param name="versions">The versions.</param>
        /// <returns>  A return record. </returns>
        public ReturnRecord GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore, out Version[] versions)
        {
            versions = null;
            var result = CheckedCall(
                "GetInstalledDBVersion",
                () =>
                    {
                        Admin.DemandPermission("GetInstalledDBVersion", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Registering);
                        Version[] possibleVersions;
                        var retRec = Logic.GetPossibleDBVersions(includeCurrent, includeUpgrades, includeDowngrades, includeUnreachable, dataStore, out possibleVersions);
                        return new Tuple<ReturnRecord, Version[]>(retRec, possibleVersions);
                    },
                retRec => new Tuple<ReturnRecord, Version[]>(retRec, new Version[0]),
                ReturnCode.DatabaseError);

            if (result.Item1.IsSuccess)
            {
                versions = result.Item2;
            }

            return result.Item1;
        }

        /// <summary>
        /// Sets the db connection.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="dataStore">The data store.</param>
        /// <param name="force">if set to <c>true</c> [force].</param>
        /// <param name="loggingId">The logging id.</param>
        /// <param name="status">With an out parameter you are able to return both a ReturnRecord
        /// and an object as out parameter.</param>
        /// <param name="errorData">The Dictionary of error data.</param>
        /// <returns>The return record.</returns>
        public ReturnRecord SetDBConnection(string connectionString, string dataStore, bool force, Guid? loggingId, out ServiceStatus status, out Dictionary<string, string> errorData)
        {
            if (Interlocked.CompareExchange(ref this.configureLock, 1, 0) != 0)
            {
                this.log.TraceMsg("Rejecting SetDBConnection, already in progress");

                // Only return: DataStoreStatus, Testing DB
                var results = this.CheckedCall3(
                    "GetDataStoreStatus",
                    () =>
                        {
                            ServiceStatus lstatus;
                            Dictionary<string, string> leData;
                            var lretRecord = this.Logic.GetDataStoreStatus(dataStore, out lstatus, out leData);
                            return new Tuple<ReturnRecord, ServiceStatus, Dictionary<string, string>>(lretRecord, lstatus, leData);
                        },
                    ServiceStatus.ServiceStatusTestingDB,
                    null);

                var retRet = ReturnRecord.CreateRecord(ReturnCode.ConfigurationAlreadyInProgress);

                status = results.Item2;
                errorData = results.Item3;

                return retRet;
            }

            try
            {
                this.log.TraceMsg("Starting SetDBConnection");

                // First verify database connection
                var testResult = this.CheckedCall3(
                    "TestDBConnection",
                    () =>
                        {
                            this.Admin.DemandPermission("SetDBConnection", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
                            ServiceStatus lstatus;
                            Dictionary<string, string> leData;
                            var lretRecord = this.Logic.TestDBConnection(connectionString, dataStore, false, out lstatus, out leData);
                            return new Tuple<ReturnRecord, ServiceStatus, Dictionary<string, string>>(lretRecord, lstatus, leData);
                        },
                    ServiceStatus.ServiceStatusTestingDB,
                    null);
                var retRecord = testResult.Item1;
                status = testResult.Item2;
                errorData = testResult.Item3;

                if (!retRecord.Matches(ReturnCode.DatabaseVersionCheckFailed))
                {
                    var setResult = this.CheckedCall3(
                        "SetDBConnection",
                        () =>
                            {
                                this.Admin.DemandPermission("SetDBConnection", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
                                ServiceStatus lstatus;
                                Dictionary<string, string> leData;
                                var lretRecord = this.Logic.SetDBConnection(connectionString, dataStore, force, loggingId, out lstatus, out leData);
                                return new Tuple<ReturnRecord, ServiceStatus, Dictionary<string, string>>(lretRecord, lstatus, leData);
                            },
                        ServiceStatus.ServiceStatusTestingDB,
                        null);

                    retRecord = setResult.Item1;
                    status = setResult.Item2;
                    errorData = setResult.Item3;

                    // *** We need to know status and version checked here *****
                    if (retRecord.IsSuccess)
                    {
                        var statusResult = this.CheckedCall3(
                            "GetDataStoreStatus",
                            () =>
                                {
                                    ServiceStatus lstatus;
                                    Dictionary<string, string> leData;
                                    var lretRecord = this.Logic.GetDataStoreStatus(dataStore, out lstatus, out leData);
                                    return new Tuple<ReturnRecord, ServiceStatus, Dictionary<string, string>>(lretRecord, lstatus, leData);
                                },
                            ServiceStatus.ServiceStatusTestingDB,
                            null);

                        retRecord = statusResult.Item1;
                        status = statusResult.Item2;
                        errorData = statusResult.Item3;
                    }
                }

                this.log.TraceMsg("Ending SetDBConnection with Return Code: {0} and ServiceStatus: {1}", retRecord, status);
                return retRecord;
            }
            finally
            {
                this.configureLock = 0;
            }
        }

        /// <summary>
        /// Tests the db connection.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="dataStore">The data store.</param>
        /// <param name="returnExtraDatabaseData">if set to <c>true</c> return data about the database and version information.</param>
        /// <param name="status">With an out parameter you are able to return both a ReturnRecord
        /// and an object as out parameter.</param>
        /// <param name="extraData">The expanded database information.</param>
        /// <returns>
        /// The return recond.
        /// </returns>
        public ReturnRecord TestDBConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out ServiceStatus status, out Dictionary<string, string> extraData)
        {
            this.log.TraceMsg("Starting TestDBConnection");
            var result = this.CheckedCall3(
                "TestDBConnection",
                () =>
                    {
                        this.Admin.DemandPermission("TestDBConnection", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
                        ServiceStatus lStatus;
                        Dictionary<string, string> leData;
                        var lRetRecord = this.Logic.TestDBConnection(connectionString, dataStore, returnExtraDatabaseData, out lStatus, out leData);
                        return new Tuple<ReturnRecord, ServiceStatus, Dictionary<string, string>>(lRetRecord, lStatus, leData);
                    },
                ServiceStatus.ServiceStatusTestingDB,
                null);

            var retRecord = result.Item1;
            status = result.Item2;
            extraData = result.Item3;

            this.log.TraceMsg("Ending TestDBConnection with Return Code: {0} and ServiceStatus: {1}", retRecord, status);
            return retRecord;
        }

        /// <summary>
        /// Has the Logic perform wrapped operation and returns a return-value tuple.
        /// </summary>
        /// <param name="name">The contextual name of the calling operation.</param>
        /// <param name="operation">The delegate that performs on the Logic object.</param>
        /// <returns>
        /// The return record.
        /// </returns>
        protected internal ReturnRecord CheckedCall(string name, Func<ReturnRecord> operation)
        {
            return this.CheckedCall(name, operation, x => x, ReturnCode.ServiceConfigurationFailure);
        }

        /// <summary>
        /// Has the Logic perform wrapped operation and returns a return-value tuple.
        /// </summary>
        /// <typeparam name="T">A generic type to function on.</typeparam>
        /// <param name="name">The name of the checked call.</param>
        /// <param name="operation">The operation to perform.</param>
        /// <param name="defaultValue">The default value to return after execution.</param>
        /// <param name="code">An integer eqiuvalent return code.</param>
        /// <returns>
        /// The result of the checked call.
        /// </returns>
        protected internal T CheckedCall<T>(string name, Func<T> operation, Func<ReturnRecord, T> defaultValue, Enum code)
        {
            using (new MethodLogger(name))
            {
                try
                {
                    if (ServiceSettings.Instance.ServiceHostingMode == ServiceHostingMode.IIS_Hosted_Both
                        || ServiceSettings.Instance.ServiceHostingMode == ServiceHostingMode.IIS_Hosted_NetTcp)
                    {
                        this.CoreLogic.VerifyStateRunning();
                    }

                    return operation();
                }
                catch (Exception exception)
                {
                    if (exception is System.ServiceModel.FaultException)
                    {
                        throw;
                    }

                    if (exception.GetType().ToString().StartsWith("Rhino.Mocks.", StringComparison.Ordinal))
                    {
                        throw;
                    }

                    if (exception is System.Security.SecurityException)
                    {
                        exception = new UnauthorizedAccessException(exception.Message, exception);
                    }

                    if (exception is AuthorizationFailureException)
                        code = ReturnCode.UnknownObject;
                    else if (exception is UnauthorizedAccessException)
                        code = ReturnCode.UnauthorizedUser;
                    else if (exception is InvalidBearerTokenException)
                        code = ReturnCode.InvalidBearerToken;
                    else if (exception is ConfigurationLoggingException)
                        code = ReturnCode.ConfigurationLoggingError;
                    else if (exception is UnknownDataStoreException)
                        code = ReturnCode.UnknownDataStore;
                    else if (exception is FeatureNotEnabledException)
                        code = ReturnCode.FeatureNotEnabled;
                    else if (exception is System.ServiceProcess.TimeoutException)
                        code = ReturnCode.ServiceSessionStateLockTimeoutException;

                    this.DoLogException(name, exception);
                    var record = ReturnRecord.CreateRecord(exception, code);

                    return defaultValue(record);
                }
            }
        }

        /// <summary>
        /// Has the Logic perform an operation and returns a return-value tuple.
        /// </summary>
        /// <typeparam name="T">A generic type to function on.</typeparam>
        /// <param name="name">The contextual name of the calling operation.</param>
        /// <param name="operation">The delegate that performs on the Logic object.</param>
        /// <param name="defaultValue">The value to set the returnkey to </param>
        /// <returns>
        /// A tuple containing the retcode and a rvalue of type T.
        /// </returns>
        protected internal Tuple<ReturnRecord, T> CheckedCall2<T>(string name, Func<Tuple<ReturnRecord, T>> operation, T defaultValue)
        {
            return this.CheckedCall(name, operation, x => new Tuple<ReturnRecord, T>(x, defaultValue), ReturnCode.ServiceConfigurationFailure);
        }

        /// <summary>
        /// Has the Logic perform an operation and returns a return-value tuple and out value.
        /// </summary>
        /// <typeparam name="T1">A generic type to function on.</typeparam>
        /// <typeparam name="T2">Another generic type to function on.</typeparam>
        /// <param name="name">The contextual name of the calling operation.</param>
        /// <param name="operation">The delegate that performs on the Logic object.</param>
        /// <param name="default1">The first default return value.</param>
        /// <param name="default2">The second default return value.</param>
        /// <returns>
        /// A tuple containing the retcode and a rvalue of type T1 and an out variable T2.
        /// </returns>
        protected Tuple<ReturnRecord, T1, T2> CheckedCall3<T1, T2>(string name, Func<Tuple<ReturnRecord, T1, T2>> operation, T1 default1, T2 default2)
        {
            return this.CheckedCall(name, operation, x => new Tuple<ReturnRecord, T1, T2>(x, default1, default2), ReturnCode.ServiceConfigurationFailure);
        }

        /// <summary>
        /// Have the Logic perform an operation and return its value. If any exception has occurred 'defaultValue' is returned and
        /// the record object containing error information is populated.
        /// </summary>
        /// <typeparam name="T">A generic type to function on.</typeparam>
        /// <param name="name">The action which fails.</param>
        /// <param name="operation">The operation to perform.</param>
        /// <param name="defaultValue">The default value to return if the operation fails.</param>
        /// <returns>The value of the operation unless the operation failed and 'defaultValue' is returned.</returns>
        protected T CheckedCall<T>(string name, Func<T> operation, T defaultValue)
        {
            return this.CheckedCall(
                name,
                operation,
                x => defaultValue,
                ReturnCode.ServiceConfigurationFailure);
        }

        /// <summary>
        /// Logs the exception
        /// </summary>
        protected virtual void DoLogException(string name, Exception exception)
        {
            if (exception is UnauthorizedAccessException)
            {
                this.events.RaisePermissionDeniedError(exception.ToString());
            }
            else
            {
                this.events.RaiseCheckedCallError(exception.ToString());
            }
        }
    }
    #endregion
}

#region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;

    using Obrotro.ConfigurationLogging.Client;
    
    partial class ServiceCore : Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.ICommonGet, Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IConfigurationData
    {
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord CommonGet(string operationName, IDictionary<string, object> arguments, IDictionary<string, object> variables, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, out int totalAvailableResultCount, out object[] records)
		{
			int totalAvailableResultCount__local = 0;
			object[] records__local = new object[] {};
			ReturnRecord returnRecord__local = this.CheckedCall("CommonGet", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					return Logic.CommonGet(operationName, arguments, variables, propertyList, skip, maximumResultCount, returnTotalAvailableResultCount, out totalAvailableResultCount__local, out records__local);
				}
				return retRec;
			});
			totalAvailableResultCount = totalAvailableResultCount__local;
			records = records__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord RemoveServiceConfigurationData(string name, Guid? loggingId)
		{
			return this.CheckedCall("RemoveServiceConfigurationData", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as IConfigurationDataLogic).StartLoggingRemoveServiceConfigurationData(name, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("RemoveServiceConfigurationData");
						returnRecord__local = ( Logic as IConfigurationDataLogic).RemoveServiceConfigurationData(loggableOperationDetailInfos, name);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord SetServiceConfigurationData(string name, string value, Guid? loggingId, out ServiceConfigurationData result)
		{
			ServiceConfigurationData result__local = null;
			ReturnRecord checkedRecord__local = this.CheckedCall("SetServiceConfigurationData", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as IConfigurationDataLogic).StartLoggingSetServiceConfigurationData(name, value, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("SetServiceConfigurationData");
						returnRecord__local = ( Logic as IConfigurationDataLogic).SetServiceConfigurationData(loggableOperationDetailInfos, name, value, out result__local);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
			result = result__local;
			return checkedRecord__local;
		}
	}
}
#endregion

#region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Fma.Sdk.ServiceCommon.Settings;

    partial class ServiceCore : Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IDataStore
    {
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetDBSchemaUsingConfiguration(SchemaConfiguration schemaConfiguration, out string schema)
		{
			string schema__local = String.Empty;
			ReturnRecord returnRecord__local = this.CheckedCall("GetDBSchemaUsingConfiguration", () =>
			{
				Admin.DemandPermission("GetDBSchemaUsingConfiguration", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Registering);
				return Logic.GetDBSchemaUsingConfiguration(schemaConfiguration, out schema__local);
			});
			schema = schema__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetSchemas(string databaseName, string serviceGroupName, string scriptType, bool localDatabase, string sid, string dataStore, out string schema)
		{
			string schema__local = String.Empty;
			ReturnRecord returnRecord__local = this.CheckedCall("GetSchemas", () =>
			{
				Admin.DemandPermission("GetDBSchema", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Registering);
				return Logic.GetSchemas(databaseName, serviceGroupName, scriptType, localDatabase, sid, dataStore, out schema__local);
			});
			schema = schema__local;
			return returnRecord__local;
		}
	}
}
#endregion

#region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Fma.Sdk.ServiceCommon.Settings;

    using Obrotro.ConfigurationLogging.Client;

    partial class ServiceCore : Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IManagement
    {
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetServiceAddedCapability(out string[] capabilities)
		{
			string[] capabilities__local = new string[] {};
			ReturnRecord returnRecord__local = this.CheckedCall("GetServiceAddedCapability", () =>
			{
				Admin.DemandPermission("GetServiceAddedCapability", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
				return Logic.GetServiceAddedCapability(out capabilities__local);
			});
			capabilities = capabilities__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetServiceStatus(out ServiceStatus status, out Dictionary<string, string> errorData)
		{
			ServiceStatus status__local = default(ServiceStatus);
			Dictionary<string, string> errorData__local = new Dictionary<string, string>();
			ReturnRecord returnRecord__local = this.CheckedCall("GetServiceStatus", () =>
			{
				Admin.DemandPermission("GetServiceStatus", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
				return Logic.GetServiceStatus(out status__local, out errorData__local);
			});
			status = status__local;
			errorData = errorData__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord RemoveServiceMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, Guid? loggingId)
		{
			return this.CheckedCall("RemoveServiceMetadata", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = Logic.StartLoggingRemoveServiceMetadata(objectIds, objectName, properties, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("RemoveServiceMetadata");
						returnRecord__local = Logic.RemoveServiceMetadata(loggableOperationDetailInfos, objectIds, objectName, properties);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord SetServiceMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, bool allowUpdate, Guid? loggingId, out Dictionary<string, string> results)
		{
			Dictionary<string, string> results__local = new Dictionary<string, string>();
			ReturnRecord checkedRecord__local = this.CheckedCall("SetServiceMetadata", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = Logic.StartLoggingSetServiceMetadata(objectIds, objectName, properties, allowUpdate, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("SetServiceMetadata");
						returnRecord__local = Logic.SetServiceMetadata(loggableOperationDetailInfos, objectIds, objectName, properties, allowUpdate, out results__local);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
			results = results__local;
			return checkedRecord__local;
		}
	}
}
#endregion

#region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;

    using Obrotro.ConfigurationLogging.Client;
    
    partial class ServiceCore : Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IMultipleDataStore
    {
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetDataStore(out DataStoreConfiguration[] dataStores)
		{
			DataStoreConfiguration[] dataStores__local = new DataStoreConfiguration[] {};
			ReturnRecord returnRecord__local = this.CheckedCall("GetDataStore", () =>
			{
				Admin.DemandPermission("GetDataStore", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
				return Logic.GetDataStore(out dataStores__local);
			});
			dataStores = dataStores__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord ResetDataStore(string dataStore, Guid? loggingId, out ServiceStatus status)
		{
			ServiceStatus status__local = default(ServiceStatus);
			ReturnRecord checkedRecord__local = this.CheckedCall("ResetDataStore", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = Logic.StartLoggingResetDataStore(dataStore, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("ResetDataStore");
						returnRecord__local = Logic.ResetDataStore(loggableOperationDetailInfos, dataStore, out status__local);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
			status = status__local;
			return checkedRecord__local;
		}
	}
}
#endregion

#region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;

    using Obrotro.ConfigurationLogging.Client;
    
    partial class ServiceCore : Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IRegistration
    {
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetServiceInstances(out ServiceInstance[] serviceInstances)
		{
			ServiceInstance[] serviceInstances__local = new ServiceInstance[] {};
			ReturnRecord returnRecord__local = this.CheckedCall("GetServiceInstances", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					Admin.DemandPermission("GetServiceInstance", ServiceRegistrationStates.AddedToGroup);
					return Logic.GetServiceInstances(out serviceInstances__local);
				}
				return retRec;
			});
			serviceInstances = serviceInstances__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord ResetServiceGroupMembership(ServiceInstance[] configInterServiceInstance, Guid? loggingId)
		{
			return this.CheckedCall("ResetServiceGroupMembership", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as IRegistrationLogic).StartLoggingResetServiceGroupMembership(configInterServiceInstance, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("ResetServiceGroupMembership", ServiceRegistrationStates.Registered | ServiceRegistrationStates.Unregistered);
						returnRecord__local = ( Logic as IRegistrationLogic).ResetServiceGroupMembership(loggableOperationDetailInfos, configInterServiceInstance);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
	}
}
#endregion

#region Partial class Obrotro.Fma.Sdk.ServiceCore.ServiceCore
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;

    using Obrotro.ConfigurationLogging.Client;
    
    partial class ServiceCore : Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.ITask
    {

        /// <summary>
        /// Clears the workflow
        /// </summary>
        /// <param name="task">The id of the task to clear</param>
        [GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord ClearWorkflow(Guid task, Guid? loggingId)
		{
			return this.CheckedCall("ClearWorkflow", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as ITaskLogic).StartLoggingClearWorkflow(task, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("RemoveTask");
						returnRecord__local = ( Logic as ITaskLogic).ClearWorkflow(loggableOperationDetailInfos, task);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord GetWorkflowStatus(Guid task, out bool isComplete, out bool wasSuccess)
		{
			bool isComplete__local = false;
			bool wasSuccess__local = false;
			ReturnRecord returnRecord__local = this.CheckedCall("GetWorkflowStatus", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					Admin.DemandPermission("GetTaskStatus");
					return ( Logic as ITaskLogic).GetWorkflowStatus(task, out isComplete__local, out wasSuccess__local);
				}
				return retRec;
			});
			isComplete = isComplete__local;
			wasSuccess = wasSuccess__local;
			return returnRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord RemoveTaskMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, Guid? loggingId)
		{
			return this.CheckedCall("RemoveTaskMetadata", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as ITaskLogic).StartLoggingRemoveTaskMetadata(objectIds, objectName, properties, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("RemoveTaskMetadata");
						returnRecord__local = ( Logic as ITaskLogic).RemoveTaskMetadata(loggableOperationDetailInfos, objectIds, objectName, properties);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord SetTaskMetadata(Guid[] objectIds, string objectName, Dictionary<string, string> properties, bool allowUpdate, Guid? loggingId, out Dictionary<string, string> results)
		{
			Dictionary<string, string> results__local = new Dictionary<string, string>();
			ReturnRecord checkedRecord__local = this.CheckedCall("SetTaskMetadata", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as ITaskLogic).StartLoggingSetTaskMetadata(objectIds, objectName, properties, allowUpdate, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("SetTaskMetadata");
						returnRecord__local = ( Logic as ITaskLogic).SetTaskMetadata(loggableOperationDetailInfos, objectIds, objectName, properties, allowUpdate, out results__local);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
			results = results__local;
			return checkedRecord__local;
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord StopWorkflow(Guid task, Guid? loggingId)
		{
			return this.CheckedCall("StopWorkflow", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as ITaskLogic).StartLoggingStopWorkflow(task, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("StopTask");
						returnRecord__local = ( Logic as ITaskLogic).StopWorkflow(loggableOperationDetailInfos, task);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
		
		[GeneratedCode("GenerateServiceLayer", "7.24.10000.0")]
		public ReturnRecord SwitchWorkflows(string host, Guid? loggingId)
		{
			return this.CheckedCall("SwitchWorkflows", () =>
			{
				var retRec = Logic.TestDatabaseAccess();
				if (retRec.IsSuccess)
				{
					ReturnRecord returnRecord__local = null;
					var opScope = ( Logic as ITaskLogic).StartLoggingSwitchWorkflows(host, loggingId);
					var loggableOperationDetailInfos = new List<OperationDetailInfoBase>();
					try
					{
						{
							string token = opScope.InvalidBearerTokenMessage;
							if (!String.IsNullOrEmpty(token))
							{
								throw new InvalidBearerTokenException(token);
							}
						}
						Admin.DemandPermission("SwitchTask");
						returnRecord__local = ( Logic as ITaskLogic).SwitchWorkflows(loggableOperationDetailInfos, host);
					}
					finally
					{
						opScope.StartAndStopLoggableDetails(loggableOperationDetailInfos);
						opScope.SetOperationResult(returnRecord__local != null && returnRecord__local.IsSuccess);
						opScope.StopOperation();
						opScope.Dispose();
					}
					return returnRecord__local;
				}
				return retRec;
			});
		}
    }
}
#endregion
