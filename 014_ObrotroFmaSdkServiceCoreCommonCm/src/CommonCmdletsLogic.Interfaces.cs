using System;
using System.Collections.Generic;
using Obrotro.ConfigurationLogging.Client;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
   #region Logic aggregation

   /// <summary>
   /// Common cmdlets logic.
   /// </summary>
   public interface ICommonCmdletsLogic : ICommonGetLogic, IDataStoreLogic, IMultipleDataStoreLogic, IManagementLogic, IRegistrationLogic, ServiceCommon.IRegistrationLogicBase, IConfigurationDataLogic, ITaskLogic
   {
      /// <summary>
      /// This takes no connection string, unlike TestDBConnection, so it works against whatever
      /// connection the implementation already holds.
      /// </summary>
      ReturnRecord TestDatabaseAccess();
   }
   #endregion

   #region Common get logic

   /// <summary>
   /// Common get logic. Implementation should use ICommonGetDal as DAL.
   /// </summary>
   public interface ICommonGetLogic
   {
      /// <summary>
      /// Get object insatnces.
      /// </summary>
      /// <param name="operationName">Name of the operation.</param>
      /// <param name="arguments">The arguments.</param>
      /// <param name="variables">The variables.</param>
      /// <param name="propertyList">The result property list.</param>
      /// <param name="skip">The number of objects to skip.</param>
      /// <param name="maximumResultCount">Number of object to return.</param>
      /// <param name="returnTotalAvailableResultCount">If set to <c>true</c> total number of available objects is returned.</param>
      /// <param name="totalAvailableResultCount">The total available results.</param>
      /// <param name="records">The object instances.</param>
      /// <returns>Return codes for the overall operation.</returns>
      ReturnRecord CommonGet(string operationName,
                             IDictionary<string, object> arguments,
                             IDictionary<string, object> variables,
                             string[] propertyList,
                             int skip,
                             int maximumResultCount,
                             bool returnTotalAvailableResultCount,
                             out int totalAvailableResultCount,
                             out object[] records);
   }

   /// <summary>
   /// DAL interface for common get logic.
   /// </summary>
   /// <remarks>
   /// Service applications can have multiple DAL implementations for common get operation, 
   /// to support merging data from different sources.
   /// Sources are typically dynamically loadable assembly libraries, based on operation parameters.
   /// </remarks>
   public interface ICommonGetDal
   {
      /// <summary>
      /// Get object insatnces.
      /// </summary>
      /// <param name="operationName">Name of the operation.</param>
      /// <param name="arguments">The arguments.</param>
      /// <param name="groupByProperty">The group by property.</param>
      /// <param name="gettableScopeIds">The gettable scopes.</param>
      /// <param name="skip">The number of objects to skip.</param>
      /// <param name="maximumResultCount">Number of object to return.</param>
      /// <param name="returnTotalAvailableResultCount">If set to <c>true</c> total number of available objects is returned.</param>
      /// <param name="totalAvailableResultCount">The total available results.</param>
      /// <param name="records">The object instances.</param>
      ReturnRecord CommonGetLogic(string operationName,
                                  IDictionary<string, object> arguments,
                                  string groupByProperty,
                                  Guid[] gettableScopeIds,
                                  int skip,
                                  int maximumResultCount,
                                  bool returnTotalAvailableResultCount,
                                  out int totalAvailableResultCount,
                                  out object[] records);

      /// <summary>
      /// Gets the specified instanced.
      /// </summary>
      /// <remarks>Overloaded methode for passing extensionData.</remarks>
      /// <param name="operationName">Name of the operation.</param>
      /// <param name="arguments">The arguments.</param>
      /// <param name="groupByProperty">The group by property.</param>
      /// <param name="gettableScopeIds">The gettable scopes.</param>
      /// <param name="skip">The skip.</param>
      /// <param name="maximumResultCount">The maximum result count.</param>
      /// <param name="returnTotalAvailableResultCount">if set to <c>true</c> [return total available result count].</param>
      /// <param name="extensionData">The extension data.</param>
      /// <param name="totalAvailableResultCount">The total available result count.</param>
      /// <param name="records">The records.</param>
      /// <returns></returns>
      ReturnRecord CommonGetLogic(string operationName,
                                  IDictionary<string, object> arguments,
                                  string groupByProperty,
                                  Guid[] gettableScopeIds,
                                  int skip,
                                  int maximumResultCount,
                                  bool returnTotalAvailableResultCount,
                                  object[] extensionData,
                                  out int totalAvailableResultCount,
                                  out object[] records);
   }

   #endregion

   #region Configuration data logic

   /// <summary>
   /// Administrator configuration data logic.
   /// </summary>
   public interface IConfigurationDataLogic
   {
      /// <summary>
      /// Starts logging the removal of administrator configuration data.
      /// </summary>
      /// <param name="name">The name of the configuration data.</param>
      /// <param name="loggingId">The logging identifier.</param>
      /// <returns>The logging scope, or <c>null</c> when no logging is done.</returns>
      ILowLevelOperationScope StartLoggingRemoveServiceConfigurationData(string name, Guid? loggingId);

      /// <summary>
      /// Removes administrator configuration data.
      /// </summary>
      /// <param name="loggingDetails">The logging details.</param>
      /// <param name="name">The name of the configuration data.</param>
      /// <returns>Value indicating success or failure of the operation.</returns>
      ReturnRecord RemoveServiceConfigurationData(IList<OperationDetailInfoBase> loggingDetails, string name);

      /// <summary>
      /// Starts logging the setting of administrator configuration data.
      /// </summary>
      /// <param name="name">The name of the configuration data.</param>
      /// <param name="value">The value of the configuration data.</param>
      /// <param name="loggingId">The logging identifier.</param>
      /// <returns>The logging scope, or <c>null</c> when no logging is done.</returns>
      ILowLevelOperationScope StartLoggingSetServiceConfigurationData(string name, string value, Guid? loggingId);

      /// <summary>
      /// Sets administrator configuration data.
      /// </summary>
      /// <param name="loggingDetails">The logging details.</param>
      /// <param name="name">The name of the configuration data.</param>
      /// <param name="value">The value of the configuration data.</param>
      /// <param name="result">The configuration data that was set.</param>
      /// <returns>Value indicating success or failure of the operation.</returns>
      ReturnRecord SetServiceConfigurationData(IList<OperationDetailInfoBase> loggingDetails, string name, string value, out ServiceConfigurationData result);
   }

   #endregion

   #region Data access

   /// <summary>
   /// Data access to the administrator database.
   /// </summary>
   public interface IDalWrapper : ISqlDataStore, ISqlSession, ICommonGetDal, IRegistrationDal
   {
      /// <summary>
      /// The previous and resulting values are both returned so the caller can log the change; the
      /// set-operation message has OldValue and NewValue slots for this.
      /// </summary>
      SqlReturnCode SetServiceConfigurationData(out ReturnRecord returnRecord, string name, string value, out ServiceConfigurationData oldData, out ServiceConfigurationData newData);

      /// <summary>
      /// Only the previous value is returned, matching the single Value slot in the
      /// remove-operation log message.
      /// </summary>
      SqlReturnCode RemoveServiceConfigurationData(out ReturnRecord returnRecord, string name, out ServiceConfigurationData oldData);

      /// <summary>
      /// The connection string is looked up per named data store, so one service can hold several
      /// data stores.
      /// </summary>
      SqlReturnCode DataStoreGetConfiguration(out ReturnRecord returnRecord, string dataStore, out string connectionString);

      SqlReturnCode DataStoreSetConfiguration(out ReturnRecord returnRecord, string dataStore, string connectionString);

      /// <summary>
      /// With allowUpdate false, the call is meant only to add a new name. Old and new metadata are
      /// both returned for change logging, as with configuration data.
      /// </summary>
      SqlReturnCode ServiceSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata);

      SqlReturnCode ServiceRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata);

      SqlReturnCode ServiceGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results);

      /// <summary>
      /// Unlike its neighbours, this returns no SqlReturnCode, so success must be read from the
      /// ReturnRecord alone.
      /// </summary>
      void ConfigurationServiceLocationReset(out ReturnRecord returnRecord, IEnumerable<ServiceInstance> serviceInstances);

      SqlReturnCode ConfigurationServiceLocationGetLocations(out ReturnRecord returnRecord, out ServiceInstance[] configServiceInstances);

      SqlReturnCode ServiceGroupDetailsGetDetails(out ReturnRecord returnRecord, out string serviceGroupName, out Guid serviceGroupIdentifier);

      SqlReturnCode ServiceGroupDetailsSetConfigServiceGroup(out ReturnRecord returnRecord, Guid configServiceGroupIdentifier);

      /// <summary>
      /// The identifier is nullable because a configuration service group may not have been set
      /// yet. Callers must handle null before using it.
      /// </summary>
      SqlReturnCode ServiceGroupDetailsGetConfigServiceGroup(out ReturnRecord returnRecord, out Guid? configServiceGroupIdentifier);

      /// <summary>
      /// The registration-completed flag is stored separately from the group details, so it can be
      /// set once registration finishes.
      /// </summary>
      SqlReturnCode ServiceGroupDetailsSetCompletedRegistration(out ReturnRecord returnRecord, bool completedRegistration);

      SqlReturnCode ServiceGroupDetailsGetCompletedRegistration(out ReturnRecord returnRecord, out bool completedRegistration);

      /// <summary>
      /// This returns both the implementation and the notification value, so callers can read the
      /// task state in one round trip before changing it with TaskSetNotification.
      /// </summary>
      SqlReturnCode TaskGetTaskLevelState(out ReturnRecord returnRecord, Guid taskId, out string implementation, out int notification);

      SqlReturnCode TaskSetNotification(out ReturnRecord returnRecord, Guid taskId, int notification);

      /// <summary>
      /// Task and workflow metadata use the same shape as service metadata (set, remove, get) but
      /// separate methods, so each object kind can be stored in its own place.
      /// </summary>
      SqlReturnCode TaskSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata);

      SqlReturnCode TaskRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata);

      SqlReturnCode TaskGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results);

      SqlReturnCode WorkflowSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata);

      SqlReturnCode WorkflowRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata);

      SqlReturnCode WorkflowGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results);
   }

   #endregion

   #region Data store logic

   /// <summary>
   /// Administrator database operation logic.
   /// </summary>
   public interface IDataStoreLogic
   {
      /// <summary>
      /// Set administrator database connection.
      /// Optionally validate power shell script invocation of the connection string.
      /// </summary>
      /// <param name="connectionString">The connection string.</param>
      /// <param name="dataStore">The data store.</param>
      /// <param name="force">If set to <c>true</c> force change of the connection string.</param>
      /// <param name="loggingId">The logging identifier.</param>
      /// <param name="status">The status.</param>
      /// <param name="errorData">The error data.</param>
      /// <returns>Value indicating success or failure of the operation.</returns>
      /// <remarks>Windows Service group reprojection after this operation requires command line installer. &lt;br&gt;&lt;list type="bullet"&gt;&lt;item&gt;Return code&lt;/item&gt;&lt;item&gt;ExtendedData <c>ADDED_SERVICE_CAPABILITIES</c> - List of services that have been enabled by connecting the database with the capability&lt;/item&gt;&lt;item&gt;ExtendedData <c>REMOVED_SERVICE_CAPABILITIES</c> - List of services that have been disabled by connecting the database with the capability&lt;/item&gt;&lt;item&gt;ExtendedData <c>OLD_DB_NAME</c> - Already existing database Name.&lt;/item&gt;&lt;item&gt;ExtendedData <c>OLD_DB_GUID</c> - Already existing database GUID.&lt;/item&gt;&lt;item&gt;ExtendedData <c>NEW_DB_NAME</c> - Newly connected database Name.&lt;/item&gt;&lt;item&gt;ExtendedData <c>NEW_DB_GUID</c> - Newly connected database GUID.&lt;/item&gt;&lt;item&gt;ExtendedData <c>ZERO_DESIRED_STATE</c> - Where a specific capability is removed by connecting to a database, this extended data indicates that the last service that had supported that capability has been disabled&lt;/item&gt;&lt;item&gt;Event log <c>SET_DB_CONNECTION_SUCCESSFUL</c> - Successfully changed administrator database connection.&lt;/item&gt;&lt;item&gt;Event log <c>SET_DB_CONNECTION_FAILURE</c> - Failed to Changed administrator database connection.&lt;/item&gt;&lt;/list&gt;</remarks>
      ReturnRecord SetDBConnection(string connectionString, string dataStore, bool force, Guid? loggingId, out ServiceStatus status, out Dictionary<string, string> errorData);

      /// <summary>
      /// Test database access in order to determine:
      /// &lt;br /&gt;- if the database is the administrator database
      /// &lt;br /&gt;- administrator database service capability availability
      /// &lt;br /&gt;- administrator database service state
      /// &lt;br /&gt;- availability in the database of least privilege credential set for the local service instance to become Active (initialized)
      /// </summary>
      /// <param name="connectionString">The connection string.</param>
      /// <param name="dataStore">The data store.</param>
      /// <param name="returnExtraDatabaseData">if set to <c>true</c> the <c>extraData</c> property of the return object will be set to a dictionary of extra database information.</param>
      /// <param name="status">The status.</param>
      /// <param name="extraData">The extra database information.</param>
      /// <returns>Value indicating success or failure of the operation, possibly with extra test results data returned in the return record extended data.</returns>
      /// <remarks>This operation should be used:
      /// &lt;br /&gt;- by installer code before setting the administrator database connection, to determine if the database is the right object
      /// &lt;br /&gt;- by service instances before determining that their initial state is active, to check that they have retrieved an approving state from the database using their service account
      /// &lt;br /&gt;- by service instances when they occasionally re-check that they have the service permission to make available the services they register for.&lt;br /&gt;
      /// Upon return code failure, <c>ExtendedError</c> is provided with message indicating failure to connect to the database. </remarks>
      ReturnRecord TestDBConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out ServiceStatus status, out Dictionary<string, string> extraData);

      /// <summary>
      /// Gets the database connection.
      /// </summary>
      /// <param name="dataStore">The data store.</param>
      /// <param name="connectionString">The connection string.</param>
      /// <returns></returns>
      ReturnRecord GetDBConnection(string dataStore, out string connectionString);

      /// <summary>
      /// Gets the current status (state and flags) of the Administrator Service Instance
      /// </summary>
      /// <param name="dataStore">The data store.</param>
      /// <param name="status">The status of the Administrator Service Instance</param>
      /// <param name="errorData">The error data.</param>
      /// <returns></returns>
      ReturnRecord GetDataStoreStatus(string dataStore, out ServiceStatus status, out Dictionary<string, string> errorData);

      /// <summary>
      /// Gets the schema of the specified administrator database "server".
      /// </summary>
      /// <param name="databaseName">Name of the database.</param>
      /// <param name="serviceGroupName">Name of the service group.</param>
      /// <param name="scriptType">Type of the script.</param>
      /// <param name="localDatabase">System.Boolean</param>
      /// <param name="sid">The sid.</param>
      /// <param name="dataStore">The data store.</param>
      /// <param name="schema">The SQL schema.</param>
      /// <returns></returns>
      ReturnRecord GetSchemas(string databaseName, string serviceGroupName, string scriptType, bool localDatabase, string sid, string dataStore, out string schema);

      /// <summary>
      /// Gets the database schema the specified configuration object would create when applied.
      /// </summary>
      /// <param name="schemaConfiguration">The schema configuration.</param>
      /// <param name="schema">The schema.</param>
      /// <returns>Value indicating success or failure of the operation.</returns>
      ReturnRecord GetDBSchemaUsingConfiguration(SchemaConfiguration schemaConfiguration, out string schema);

      /// <summary>
      /// Gets the possible database versions.
      /// </summary>
      /// <param name="includeCurrent">Used to check whether the current database schema should be included or not.</param>
      /// <param name="includeUpgrades">Used to check whether the possible database upgrade schemas should be included or not.</param>
      /// <param name="includeDowngrades">Used to check whether the possible database downgrade schemas should be included or not.</param>
      /// <param name="includeUnreachable">Used to check whether the unreachable database versions should be included or not.</param>
      /// <param name="dataStore">The data store.</param>
      /// <param name="versions">The versions.</param>
      /// <returns>Value indicating success or failure of the operation.</returns>
      ReturnRecord GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore, out Version[] versions);

      /// <summary>
      /// Gets the database the version change script.
      /// </summary>
      /// <param name="databaseName">The database name.</param>
      /// <param name="targetVersion">The target version.</param>
      /// <param name="dataStore">The data store.</param>
      /// <param name="script">The script.</param>
      /// <param name="needsExclusive">The needs exclusive.</param>
      /// <param name="canUndo">The can undo.</param>
      /// <returns>Value indicating success or failure of the operation.</returns>
      ReturnRecord GetDBVersionChangeScript(string databaseName, Version targetVersion, string dataStore, out string script, out bool needsExclusive, out bool canUndo);

      /// <summary>
      /// Gets the capabilities that a service support in addition to the ones in the binaries (dynamically checks from the database configuration)
      /// </summary>
      /// <param name="capabilities">The capabilities.</param>
      /// <returns></returns>
      ReturnRecord GetServiceAddedCapability(out string[] capabilities);
   }

   #endregion
}
