using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public abstract class DalWrapper : ITaskDalWrapper, IDalWrapper
    {
        private readonly ICommonCmdletsDal dal;
        
        protected DalWrapper(ICommonCmdletsDal inDal)
        {
            dal = inDal;
        }

        protected DalWrapper()
        {
            dal = Sdk.Utilities.TypeResolver<ICommonCmdletsDal>.Instance;
        }

        protected T InvokeDalWithErrorHandling<T>(ref ReturnRecord returnRecord, Func<T> operation, T fallback)
        {
            return ((ISqlOperations)dal).InvokeDalWithErrorHandling(out returnRecord, operation, fallback);
        }
        
        public ReturnRecord CommonGetLogic(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, out int totalAvailableResultCount, out object[] records)
        {
            return ((ICommonGetDal)dal).CommonGetLogic(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, out totalAvailableResultCount, out records);
        }

        public ReturnRecord CommonGetLogic(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, object[] extensionData, out int totalAvailableResultCount, out object[] records)
        {
            return ((ICommonGetDal)dal).CommonGetLogic(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, extensionData, out totalAvailableResultCount, out records);
        }

        #region ISqlSession Members

        public bool IsActive
        {
            get { return ((ISqlSession)dal).IsActive; }
        }

        public event EventHandler<EventArgs> DalStarted
        {
            add { ((ISqlSession)dal).DalStarted += value; }
            remove { ((ISqlSession)dal).DalStarted -= value; }
        }

        public event EventHandler<DalStoppedEventArgs> DalStopped
        {
            add { ((ISqlSession)dal).DalStopped += value; }
            remove { ((ISqlSession)dal).DalStopped -= value; }
        }

        public event EventHandler<EventArgs> DalHeartbeat
        {
            add { ((ISqlSession)dal).DalHeartbeat += value; }
            remove { ((ISqlSession)dal).DalHeartbeat -= value; }
        }

        #endregion

        #region ISqlDataStore Members

        public Sdk.Utilities.Service.ServiceStatus GetDalStatus(string dataStore, out Dictionary<string, string> errorData)
        {
            return ((ISqlDataStore)dal).GetDalStatus(dataStore, out errorData);
        }

        public Sdk.Utilities.Service.ServiceStatus TestDalConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out Dictionary<string, string> extraData)
        {
            return ((ISqlDataStore)dal).TestDalConnection(connectionString, dataStore, returnExtraDatabaseData, out extraData);
        }

        public Version[] GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore)
        {
            return ((ISqlDataStore)dal).GetPossibleDBVersions(includeCurrent, includeUpgrades, includeDowngrades, includeUnreachable, dataStore);
        }

        public string GetSchemaUpdateScript(string serviceInstanceName, string databaseName, Version targetVersion, string dataStore, out bool needsExclusive, out bool canUndo)
        {
            return ((ISqlDataStore)dal).GetSchemaUpdateScript(serviceInstanceName, databaseName, targetVersion, dataStore, out needsExclusive, out canUndo);
        }

        #endregion

        #region IRegistrationDal Members

        public event EventHandler<EventArgs> ServiceGroupMembershipReset
        {
            add { ((IRegistrationDal)dal).ServiceGroupMembershipReset += value; }
            remove { ((IRegistrationDal)dal).ServiceGroupMembershipReset -= value; }
        }

        public void OnServiceGroupMembershipReset()
        {
            ((IRegistrationDal)dal).OnServiceGroupMembershipReset();
        }

        #endregion

        #region ICommonCmdletsDalBase Members

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode SetServiceConfigurationData(out ReturnRecord returnRecord, string name, string value, out ServiceConfigurationData oldData, out ServiceConfigurationData newData)
        {
            ServiceConfigurationData oldDataValue = null;
            ServiceConfigurationData newDataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).SetServiceConfigurationData(name, value, out oldDataValue, out newDataValue),
                default(SqlReturnCode));
            oldData = oldDataValue;
            newData = newDataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode RemoveServiceConfigurationData(out ReturnRecord returnRecord, string name, out ServiceConfigurationData oldData)
        {
            ServiceConfigurationData oldDataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).RemoveServiceConfigurationData(name, out oldDataValue),
                default(SqlReturnCode));
            oldData = oldDataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode DataStoreGetConfiguration(out ReturnRecord returnRecord, string dataStore, out string connectionString)
        {
            string connectionStringValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).DataStoreGetConfiguration(dataStore, out connectionStringValue),
                default(SqlReturnCode));
            connectionString = connectionStringValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode DataStoreSetConfiguration(out ReturnRecord returnRecord, string dataStore, string connectionString)
        {
            return ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).DataStoreSetConfiguration(dataStore, connectionString),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata)
        {
            Metadata oldMetadataValue = null;
            Metadata newMetadataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceSetMetadata(objectId, objectName, name, value, allowUpdate, out oldMetadataValue, out newMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            newMetadata = newMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            Metadata oldMetadataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceRemoveMetadata(objectId, objectName, name, out oldMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results)
        {
            Metadata[] resultsValue = new Metadata[0];
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceGetMetadata(objectId, objectName, out resultsValue),
                default(SqlReturnCode));
            results = resultsValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual void ConfigurationServiceLocationReset(out ReturnRecord returnRecord, IEnumerable<ServiceInstance> serviceInstances)
        {
            ((ISqlOperations)dal).InvokeDalWithErrorHandlingVoid(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ConfigurationServiceLocationReset(serviceInstances));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ConfigurationServiceLocationGetLocations(out ReturnRecord returnRecord, out ServiceInstance[] configServiceInstances)
        {
            ServiceInstance[] configServiceInstancesValue = new ServiceInstance[0];
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ConfigurationServiceLocationGetLocations(out configServiceInstancesValue),
                default(SqlReturnCode));
            configServiceInstances = configServiceInstancesValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsGetDetails(out ReturnRecord returnRecord, out string serviceGroupName, out Guid serviceGroupIdentifier)
        {
            string serviceGroupNameValue = null;
            Guid serviceGroupIdentifierValue = default(Guid);
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceGroupDetailsGetDetails(out serviceGroupNameValue, out serviceGroupIdentifierValue),
                default(SqlReturnCode));
            serviceGroupName = serviceGroupNameValue;
            serviceGroupIdentifier = serviceGroupIdentifierValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsSetConfigServiceGroup(out ReturnRecord returnRecord, Guid configServiceGroupIdentifier)
        {
            return ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceGroupDetailsSetConfigServiceGroup(configServiceGroupIdentifier),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsGetConfigServiceGroup(out ReturnRecord returnRecord, out Guid? configServiceGroupIdentifier)
        {
            Guid? configServiceGroupIdentifierValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceGroupDetailsGetConfigServiceGroup(out configServiceGroupIdentifierValue),
                default(SqlReturnCode));
            configServiceGroupIdentifier = configServiceGroupIdentifierValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsSetCompletedRegistration(out ReturnRecord returnRecord, bool completedRegistration)
        {
            return ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceGroupDetailsSetCompletedRegistration(completedRegistration),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsGetCompletedRegistration(out ReturnRecord returnRecord, out bool completedRegistration)
        {
            bool completedRegistrationValue = false;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).ServiceGroupDetailsGetCompletedRegistration(out completedRegistrationValue),
                default(SqlReturnCode));
            completedRegistration = completedRegistrationValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskGetTaskLevelState(out ReturnRecord returnRecord, Guid taskId, out string implementation, out int notification)
        {
            string implementationValue = null;
            int notificationValue = 0;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).TaskGetTaskLevelState(taskId, out implementationValue, out notificationValue),
                default(SqlReturnCode));
            implementation = implementationValue;
            notification = notificationValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskSetNotification(out ReturnRecord returnRecord, Guid taskId, int notification)
        {
            return ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).TaskSetNotification(taskId, notification),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata)
        {
            Metadata oldMetadataValue = null;
            Metadata newMetadataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).TaskSetMetadata(objectId, objectName, name, value, allowUpdate, out oldMetadataValue, out newMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            newMetadata = newMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            Metadata oldMetadataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).TaskRemoveMetadata(objectId, objectName, name, out oldMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results)
        {
            Metadata[] resultsValue = new Metadata[0];
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).TaskGetMetadata(objectId, objectName, out resultsValue),
                default(SqlReturnCode));
            results = resultsValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode WorkflowSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata)
        {
            Metadata oldMetadataValue = null;
            Metadata newMetadataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).WorkflowSetMetadata(objectId, objectName, name, value, allowUpdate, out oldMetadataValue, out newMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            newMetadata = newMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode WorkflowRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            Metadata oldMetadataValue = null;
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).WorkflowRemoveMetadata(objectId, objectName, name, out oldMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode WorkflowGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results)
        {
            Metadata[] resultsValue = new Metadata[0];
            var result = ((ISqlOperations)dal).InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => ((ICommonCmdletsDalBase)dal).WorkflowGetMetadata(objectId, objectName, out resultsValue),
                default(SqlReturnCode));
            results = resultsValue;
            return result;
        }

        #endregion

    }
}
