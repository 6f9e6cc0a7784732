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
            return dal.InvokeDalWithErrorHandling(out returnRecord, operation, fallback);
        }
        
        public ReturnRecord CommonGetLogic(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, out int totalAvailableResultCount, out object[] records)
        {
            return dal.CommonGetLogic(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, out totalAvailableResultCount, out records);
        }

        public ReturnRecord CommonGetLogic(string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, object[] extensionData, out int totalAvailableResultCount, out object[] records)
        {
            return dal.CommonGetLogic(operationName, arguments, groupByProperty, gettableScopeIds, skip, maximumResultCount, returnTotalAvailableResultCount, extensionData, out totalAvailableResultCount, out records);
        }

        #region ISqlSession Members

        public bool IsActive
        {
            get { return dal.IsActive; }
        }

        public event EventHandler<EventArgs> DalStarted
        {
            add { dal.DalStarted += value; }
            remove { dal.DalStarted -= value; }
        }

        public event EventHandler<DalStoppedEventArgs> DalStopped
        {
            add { dal.DalStopped += value; }
            remove { dal.DalStopped -= value; }
        }

        public event EventHandler<EventArgs> DalHeartbeat
        {
            add { dal.DalHeartbeat += value; }
            remove { dal.DalHeartbeat -= value; }
        }

        #endregion

        #region ISqlDataStore Members

        public Sdk.Utilities.Service.ServiceStatus GetDalStatus(string dataStore, out Dictionary<string, string> errorData)
        {
            return dal.GetDalStatus(dataStore, out errorData);
        }

        public Sdk.Utilities.Service.ServiceStatus TestDalConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out Dictionary<string, string> extraData)
        {
            return dal.TestDalConnection(connectionString, dataStore, returnExtraDatabaseData, out extraData);
        }

        public Version[] GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore)
        {
            return dal.GetPossibleDBVersions(includeCurrent, includeUpgrades, includeDowngrades, includeUnreachable, dataStore);
        }

        public string GetSchemaUpdateScript(string serviceInstanceName, string databaseName, Version targetVersion, string dataStore, out bool needsExclusive, out bool canUndo)
        {
            return dal.GetSchemaUpdateScript(serviceInstanceName, databaseName, targetVersion, dataStore, out needsExclusive, out canUndo);
        }

        #endregion

        #region IRegistrationDal Members

        public event EventHandler<EventArgs> ServiceGroupMembershipReset
        {
            add { dal.ServiceGroupMembershipReset += value; }
            remove { dal.ServiceGroupMembershipReset -= value; }
        }

        public void OnServiceGroupMembershipReset()
        {
            dal.OnServiceGroupMembershipReset();
        }

        #endregion

        #region ICommonCmdletsDalBase Members

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode SetServiceConfigurationData(out ReturnRecord returnRecord, string name, string value, out ServiceConfigurationData oldData, out ServiceConfigurationData newData)
        {
            ServiceConfigurationData oldDataValue = null;
            ServiceConfigurationData newDataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.SetServiceConfigurationData(name, value, out oldDataValue, out newDataValue),
                default(SqlReturnCode));
            oldData = oldDataValue;
            newData = newDataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode RemoveServiceConfigurationData(out ReturnRecord returnRecord, string name, out ServiceConfigurationData oldData)
        {
            ServiceConfigurationData oldDataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.RemoveServiceConfigurationData(name, out oldDataValue),
                default(SqlReturnCode));
            oldData = oldDataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode DataStoreGetConfiguration(out ReturnRecord returnRecord, string dataStore, out string connectionString)
        {
            string connectionStringValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.DataStoreGetConfiguration(dataStore, out connectionStringValue),
                default(SqlReturnCode));
            connectionString = connectionStringValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode DataStoreSetConfiguration(out ReturnRecord returnRecord, string dataStore, string connectionString)
        {
            return dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.DataStoreSetConfiguration(dataStore, connectionString),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata)
        {
            Metadata oldMetadataValue = null;
            Metadata newMetadataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceSetMetadata(objectId, objectName, name, value, allowUpdate, out oldMetadataValue, out newMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            newMetadata = newMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            Metadata oldMetadataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceRemoveMetadata(objectId, objectName, name, out oldMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results)
        {
            Metadata[] resultsValue = new Metadata[0];
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceGetMetadata(objectId, objectName, out resultsValue),
                default(SqlReturnCode));
            results = resultsValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual void ConfigurationServiceLocationReset(out ReturnRecord returnRecord, IEnumerable<ServiceInstance> serviceInstances)
        {
            dal.InvokeDalWithErrorHandlingVoid(out returnRecord,
                () => dal.ConfigurationServiceLocationReset(serviceInstances));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ConfigurationServiceLocationGetLocations(out ReturnRecord returnRecord, out ServiceInstance[] configServiceInstances)
        {
            ServiceInstance[] configServiceInstancesValue = new ServiceInstance[0];
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ConfigurationServiceLocationGetLocations(out configServiceInstancesValue),
                default(SqlReturnCode));
            configServiceInstances = configServiceInstancesValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsGetDetails(out ReturnRecord returnRecord, out string serviceGroupName, out Guid serviceGroupIdentifier)
        {
            string serviceGroupNameValue = null;
            Guid serviceGroupIdentifierValue = default(Guid);
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceGroupDetailsGetDetails(out serviceGroupNameValue, out serviceGroupIdentifierValue),
                default(SqlReturnCode));
            serviceGroupName = serviceGroupNameValue;
            serviceGroupIdentifier = serviceGroupIdentifierValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsSetConfigServiceGroup(out ReturnRecord returnRecord, Guid configServiceGroupIdentifier)
        {
            return dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceGroupDetailsSetConfigServiceGroup(configServiceGroupIdentifier),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsGetConfigServiceGroup(out ReturnRecord returnRecord, out Guid? configServiceGroupIdentifier)
        {
            Guid? configServiceGroupIdentifierValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceGroupDetailsGetConfigServiceGroup(out configServiceGroupIdentifierValue),
                default(SqlReturnCode));
            configServiceGroupIdentifier = configServiceGroupIdentifierValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsSetCompletedRegistration(out ReturnRecord returnRecord, bool completedRegistration)
        {
            return dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceGroupDetailsSetCompletedRegistration(completedRegistration),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceGroupDetailsGetCompletedRegistration(out ReturnRecord returnRecord, out bool completedRegistration)
        {
            bool completedRegistrationValue = false;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.ServiceGroupDetailsGetCompletedRegistration(out completedRegistrationValue),
                default(SqlReturnCode));
            completedRegistration = completedRegistrationValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskGetTaskLevelState(out ReturnRecord returnRecord, Guid taskId, out string implementation, out int notification)
        {
            string implementationValue = null;
            int notificationValue = 0;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.TaskGetTaskLevelState(taskId, out implementationValue, out notificationValue),
                default(SqlReturnCode));
            implementation = implementationValue;
            notification = notificationValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskSetNotification(out ReturnRecord returnRecord, Guid taskId, int notification)
        {
            return dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.TaskSetNotification(taskId, notification),
                default(SqlReturnCode));
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata)
        {
            Metadata oldMetadataValue = null;
            Metadata newMetadataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.TaskSetMetadata(objectId, objectName, name, value, allowUpdate, out oldMetadataValue, out newMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            newMetadata = newMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            Metadata oldMetadataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.TaskRemoveMetadata(objectId, objectName, name, out oldMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode TaskGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results)
        {
            Metadata[] resultsValue = new Metadata[0];
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.TaskGetMetadata(objectId, objectName, out resultsValue),
                default(SqlReturnCode));
            results = resultsValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode WorkflowSetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, string value, bool allowUpdate, out Metadata oldMetadata, out Metadata newMetadata)
        {
            Metadata oldMetadataValue = null;
            Metadata newMetadataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.WorkflowSetMetadata(objectId, objectName, name, value, allowUpdate, out oldMetadataValue, out newMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            newMetadata = newMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode WorkflowRemoveMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            Metadata oldMetadataValue = null;
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.WorkflowRemoveMetadata(objectId, objectName, name, out oldMetadataValue),
                default(SqlReturnCode));
            oldMetadata = oldMetadataValue;
            return result;
        }

        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode WorkflowGetMetadata(out ReturnRecord returnRecord, Guid objectId, string objectName, out Metadata[] results)
        {
            Metadata[] resultsValue = new Metadata[0];
            var result = dal.InvokeDalWithErrorHandling<SqlReturnCode>(out returnRecord,
                () => dal.WorkflowGetMetadata(objectId, objectName, out resultsValue),
                default(SqlReturnCode));
            results = resultsValue;
            return result;
        }

        #endregion

    }
}
