namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCore.Common;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("DALGenerator", "7.24.10000.0")]
    public abstract class CommonCmdletsDalBase : ICommonCmdletsDalBase
    {
        protected abstract IFmaLog DalLog { get; }

        protected abstract IFenvavelTxProvider TransactionProvider { get; }

        ///<summary>
        ///  Generate the complete readers of 
        ///  SetServiceConfigurationData.
        ///</summary>
        protected abstract SqlReturnCode SetServiceConfigurationDataReader(
            FenvavelTx transaction,
            out ServiceConfigurationData oldData,
            out ServiceConfigurationData newData,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  RemoveServiceConfigurationData.
        ///</summary>
        protected abstract SqlReturnCode RemoveServiceConfigurationDataReader(
            FenvavelTx transaction,
            out ServiceConfigurationData oldData,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  ServiceSetMetadata.
        ///</summary>
        protected abstract SqlReturnCode ServiceSetMetadataReader(
            FenvavelTx transaction,
            out Metadata oldMetadata,
            out Metadata newMetadata,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  ServiceRemoveMetadata.
        ///</summary>
        protected abstract SqlReturnCode ServiceRemoveMetadataReader(
            FenvavelTx transaction,
            out Metadata oldMetadata,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  ServiceGetMetadata.
        ///</summary>
        protected abstract SqlReturnCode ServiceGetMetadataReader(
            FenvavelTx transaction,
            out Metadata[] results,
            DbDataReader storedProcedureResultSets);

        ///<summary>
        ///  Generate the complete readers of 
        ///  ConfigurationServiceLocationGetLocations.
        ///</summary>
        protected abstract SqlReturnCode ConfigurationServiceLocationGetLocationsReader(
            FenvavelTx transaction,
            out ServiceInstance[] configServiceInstances,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  TaskSetMetadata.
        ///</summary>
        protected abstract SqlReturnCode TaskSetMetadataReader(
            FenvavelTx transaction,
            out Metadata oldMetadata,
            out Metadata newMetadata,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  TaskRemoveMetadata.
        ///</summary>
        protected abstract SqlReturnCode TaskRemoveMetadataReader(
            FenvavelTx transaction,
            out Metadata oldMetadata,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  TaskGetMetadata.
        ///</summary>
        protected abstract SqlReturnCode TaskGetMetadataReader(
            FenvavelTx transaction,
            out Metadata[] results,
            DbDataReader storedProcedureResultSets);

        ///<summary>
        ///  Generate the complete readers of 
        ///  WorkflowSetMetadata.
        ///</summary>
        protected abstract SqlReturnCode WorkflowSetMetadataReader(
            FenvavelTx transaction,
            out Metadata oldMetadata,
            out Metadata newMetadata,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  WorkflowRemoveMetadata.
        ///</summary>
        protected abstract SqlReturnCode WorkflowRemoveMetadataReader(
            FenvavelTx transaction,
            out Metadata oldMetadata,
            DbDataReader storedProcedureResultSets,
            DbParameter storedProcedureReturnValue);

        ///<summary>
        ///  Generate the complete readers of 
        ///  WorkflowGetMetadata.
        ///</summary>
        protected abstract SqlReturnCode WorkflowGetMetadataReader(
            FenvavelTx transaction,
            out Metadata[] results,
            DbDataReader storedProcedureResultSets);

        protected static Version DBValueToVersion(object version)
        {
            return version != null && version != DBNull.Value ? new Version(version.ToString()) : null;
        }

        public SqlReturnCode SetServiceConfigurationData(
            string name,
            string value,
            out ServiceConfigurationData oldData,
            out ServiceConfigurationData newData)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> SetServiceConfigurationData({0}, {1})", name, value);

            try
            {
                ServiceConfigurationData oldDataLocal = null;
                ServiceConfigurationData newDataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$SetServiceConfigurationData",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.SetServiceConfigurationDataTransaction(
                            transaction,
                            name,
                            value,
                            out oldDataLocal,
                            out newDataLocal);
                    });

                oldData = oldDataLocal;
                newData = newDataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** SetServiceConfigurationData({0}, {1}): FAILED: {2}", name, value, ex);
                ProcessUnhandledException("SetServiceConfigurationData", ex);
                throw;
            }

            this.DalLog.TraceEntryExit(
                "DAL <<< SetServiceConfigurationData(oldData={0}, newData={1}): returns {2}",
                oldData,
                newData,
                returnValue);
            return returnValue;
        }

        protected SqlReturnCode SetServiceConfigurationDataTransaction(
            FenvavelTx transaction,
            string name,
            string value,
            out ServiceConfigurationData oldData,
            out ServiceConfigurationData newData)
        {
            using (DbCommand command = transaction.GetStoredProcedure("SetServiceConfigurationData"))
            {
                transaction.AddInParam(command, "Name", name);
                transaction.AddInParam(command, "Value", value);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.SetServiceConfigurationDataReader(
                        transaction,
                        out oldData,
                        out newData,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode RemoveServiceConfigurationData(string name, out ServiceConfigurationData oldData)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> RemoveServiceConfigurationData({0})", name);

            try
            {
                ServiceConfigurationData oldDataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$RemoveServiceConfigurationData",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.RemoveServiceConfigurationDataTransaction(
                            transaction,
                            name,
                            out oldDataLocal);
                    });

                oldData = oldDataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** RemoveServiceConfigurationData({0}): FAILED: {1}", name, ex);
                ProcessUnhandledException("RemoveServiceConfigurationData", ex);
                throw;
            }

            this.DalLog.TraceEntryExit(
                "DAL <<< RemoveServiceConfigurationData(oldData={0}): returns {1}",
                oldData,
                returnValue);
            return returnValue;
        }

        protected SqlReturnCode RemoveServiceConfigurationDataTransaction(
            FenvavelTx transaction,
            string name,
            out ServiceConfigurationData oldData)
        {
            using (DbCommand command = transaction.GetStoredProcedure("RemoveServiceConfigurationData"))
            {
                transaction.AddInParam(command, "Name", name);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.RemoveServiceConfigurationDataReader(
                        transaction,
                        out oldData,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode DataStoreGetConfiguration(string dataStore, out string connectionString)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> DataStoreGetConfiguration()");

            try
            {
                string connectionStringLocal = null;

                this.TransactionProvider.Execute(
                    "TX$DataStoreGetConfiguration",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.DataStoreGetConfigurationTransaction(
                            transaction,
                            dataStore,
                            out connectionStringLocal);
                    });

                connectionString = connectionStringLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** DataStoreGetConfiguration(): FAILED: {0}", ex);
                ProcessUnhandledException("DataStoreGetConfiguration", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< DataStoreGetConfiguration(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode DataStoreGetConfigurationTransaction(FenvavelTx transaction, string dataStore, out string connectionString)
        {
            using (DbCommand command = transaction.GetStoredProcedure("DataStoreGetConfiguration"))
            {
                transaction.AddInParam(command, "DataStore", dataStore);
                DbParameter connectionStringParam = transaction.AddOutParam(command, "ConnectionString", DbType.String, Int32.MaxValue);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                connectionString = connectionStringParam.Value != DBNull.Value ? (string)connectionStringParam.Value : default(string);
                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode DataStoreSetConfiguration(string dataStore, string connectionString)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> DataStoreSetConfiguration()");
            try
            {
                this.TransactionProvider.Execute(
                    "TX$DataStoreSetConfiguration",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.DataStoreSetConfigurationTransaction(
                            transaction,
                            dataStore,
                            connectionString);
                    });
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** DataStoreSetConfiguration(): FAILED: {0}", ex);
                ProcessUnhandledException("DataStoreSetConfiguration", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< DataStoreSetConfiguration(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode DataStoreSetConfigurationTransaction(
            FenvavelTx transaction,
            string dataStore,
            string connectionString)
        {
            using (DbCommand command = transaction.GetStoredProcedure("DataStoreSetConfiguration"))
            {
                transaction.AddInParam(command, "DataStore", dataStore);
                transaction.AddInParam(command, "ConnectionString", connectionString);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode ServiceSetMetadata(
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceSetMetadata({0}, {1}, {2}, {3}, {4})", objectId, objectName, name, value, allowUpdate);

            try
            {
                if (name == null)
                {
                    throw new System.ArgumentNullException("name");
                }

                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }

                Metadata oldMetadataLocal = null;
                Metadata newMetadataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$ServiceSetMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceSetMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            name,
                            value,
                            allowUpdate,
                            out oldMetadataLocal,
                            out newMetadataLocal);
                    });

                oldMetadata = oldMetadataLocal;
                newMetadata = newMetadataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceSetMetadata({0}, {1}, {2}, {3}, {4}): FAILED: {5}", objectId, objectName, name, value, allowUpdate, ex);
                ProcessUnhandledException("ServiceSetMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceSetMetadata(oldMetadata={0}, newMetadata={1}): returns {2}", oldMetadata, newMetadata, returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceSetMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceSetMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                transaction.AddInParam(command, "Name", name);
                transaction.AddInParam(command, "Value", value);
                transaction.AddInParam(command, "AllowUpdate", allowUpdate);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.ServiceSetMetadataReader(
                        transaction,
                        out oldMetadata,
                        out newMetadata,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode ServiceRemoveMetadata(Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceRemoveMetadata({0}, {1}, {2})", objectId, objectName, name);

            try
            {
                Metadata oldMetadataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$ServiceRemoveMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceRemoveMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            name,
                            out oldMetadataLocal);
                    });

                oldMetadata = oldMetadataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceRemoveMetadata({0}, {1}, {2}): FAILED: {3}", objectId, objectName, name, ex);
                ProcessUnhandledException("ServiceRemoveMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceRemoveMetadata(oldMetadata={0}): returns {1}", oldMetadata, returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceRemoveMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            string name,
            out Metadata oldMetadata)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceRemoveMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                transaction.AddInParam(command, "Name", name);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.ServiceRemoveMetadataReader(
                        transaction,
                        out oldMetadata,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode ServiceGetMetadata(Guid objectId, string objectName, out Metadata[] results)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceGetMetadata({0}, {1})", objectId, objectName);

            try
            {
                Metadata[] resultsLocal = null;

                this.TransactionProvider.Execute(
                    "TX$ServiceGetMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceGetMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            out resultsLocal);
                    });

                results = resultsLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceGetMetadata({0}, {1}): FAILED: {2}", objectId, objectName, ex);
                ProcessUnhandledException("ServiceGetMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceGetMetadata(Metadata={0}): returns {1}", results, returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceGetMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            out Metadata[] results)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceGetMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, false))
                {
                    return this.ServiceGetMetadataReader(
                        transaction,
                        out results,
                        spCallResults);
                }
            }
        }

        public void ConfigurationServiceLocationReset(IEnumerable<ServiceInstance> serviceInstances)
        {
            this.DalLog.TraceEntryExit("DAL >>> ConfigurationServiceLocationReset()");

            try
            {
                this.TransactionProvider.Execute(
                    "TX$ConfigurationServiceLocationReset",
                    (FenvavelTx transaction) =>
                    {
                        this.ConfigurationServiceLocationResetTransaction(
                            transaction,
                            serviceInstances);
                    });
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ConfigurationServiceLocationReset(): FAILED: {0}", ex);
                ProcessUnhandledException("ConfigurationServiceLocationReset", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ConfigurationServiceLocationReset()");
        }

        protected void ConfigurationServiceLocationResetTransaction(FenvavelTx transaction, IEnumerable<ServiceInstance> serviceInstances)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ConfigurationServiceLocationReset"))
            {
                transaction.AddXmlInParam(command, "ServiceInstances", serviceInstances);
                transaction.ExecuteRetVoid(command);
            }
        }

        public SqlReturnCode ConfigurationServiceLocationGetLocations(out ServiceInstance[] configServiceInstances)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ConfigurationServiceLocationGetLocations()");

            try
            {
                ServiceInstance[] configServiceInstancesLocal = null;

                this.TransactionProvider.Execute(
                    "TX$ConfigurationServiceLocationGetLocations",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ConfigurationServiceLocationGetLocationsTransaction(
                            transaction,
                            out configServiceInstancesLocal);
                    });

                configServiceInstances = configServiceInstancesLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ConfigurationServiceLocationGetLocations(): FAILED: {0}", ex);
                ProcessUnhandledException("ConfigurationServiceLocationGetLocations", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ConfigurationServiceLocationGetLocations(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode ConfigurationServiceLocationGetLocationsTransaction(
            FenvavelTx transaction,
            out ServiceInstance[] configServiceInstances)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ConfigurationServiceLocationGetLocations"))
            {
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.ConfigurationServiceLocationGetLocationsReader(
                        transaction,
                        out configServiceInstances,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode ServiceGroupDetailsGetDetails(out string serviceGroupName, out Guid serviceGroupIdentifier)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceGroupDetailsGetDetails()");

            try
            {
                string serviceGroupNameLocal = null;
                Guid serviceGroupIdentifierLocal = Guid.Empty;

                this.TransactionProvider.Execute(
                    "TX$ServiceGroupDetailsGetDetails",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceGroupDetailsGetDetailsTransaction(
                            transaction,
                            out serviceGroupNameLocal,
                            out serviceGroupIdentifierLocal);
                    });

                serviceGroupName = serviceGroupNameLocal;
                serviceGroupIdentifier = serviceGroupIdentifierLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceGroupDetailsGetDetails(): FAILED: {0}", ex);
                ProcessUnhandledException("ServiceGroupDetailsGetDetails", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceGroupDetailsGetDetails(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceGroupDetailsGetDetailsTransaction(
            FenvavelTx transaction,
            out string serviceGroupName,
            out Guid serviceGroupIdentifier)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceGroupDetailsGetDetails"))
            {
                DbParameter serviceGroupNameParam = transaction.AddOutParam(command, "ServiceGroupName", DbType.String, Int32.MaxValue);
                DbParameter serviceGroupIdentifierParam = transaction.AddOutParam(command, "ServiceGroupIdentifier", DbType.Guid);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                serviceGroupName = serviceGroupNameParam.Value != DBNull.Value ? (string)serviceGroupNameParam.Value : default(string);
                serviceGroupIdentifier = (Guid)serviceGroupIdentifierParam.Value;
                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode ServiceGroupDetailsSetConfigServiceGroup(Guid configServiceGroupIdentifier)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceGroupDetailsSetConfigServiceGroup()");
            try
            {
                this.TransactionProvider.Execute(
                    "TX$ServiceGroupDetailsSetConfigServiceGroup",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceGroupDetailsSetConfigServiceGroupTransaction(
                            transaction,
                            configServiceGroupIdentifier);
                    });
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceGroupDetailsSetConfigServiceGroup(): FAILED: {0}", ex);
                ProcessUnhandledException("ServiceGroupDetailsSetConfigServiceGroup", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceGroupDetailsSetConfigServiceGroup(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceGroupDetailsSetConfigServiceGroupTransaction(
            FenvavelTx transaction,
            Guid configServiceGroupIdentifier)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceGroupDetailsSetConfigServiceGroup"))
            {
                transaction.AddInParam(command, "ConfigServiceGroupIdentifier", configServiceGroupIdentifier);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode ServiceGroupDetailsGetConfigServiceGroup(out Guid? configServiceGroupIdentifier)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceGroupDetailsGetConfigServiceGroup()");

            try
            {
                Guid? configServiceGroupIdentifierLocal = default(Guid?);

                this.TransactionProvider.Execute(
                    "TX$ServiceGroupDetailsGetConfigServiceGroup",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceGroupDetailsGetConfigServiceGroupTransaction(
                            transaction,
                            out configServiceGroupIdentifierLocal);
                    });

                configServiceGroupIdentifier = configServiceGroupIdentifierLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceGroupDetailsGetConfigServiceGroup(): FAILED: {0}", ex);
                ProcessUnhandledException("ServiceGroupDetailsGetConfigServiceGroup", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceGroupDetailsGetConfigServiceGroup(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceGroupDetailsGetConfigServiceGroupTransaction(
            FenvavelTx transaction,
            out Guid? configServiceGroupIdentifier)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceGroupDetailsGetConfigServiceGroup"))
            {
                DbParameter configServiceGroupIdentifierParam = transaction.AddOutParam(command, "ConfigServiceGroupIdentifier", DbType.Guid);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                configServiceGroupIdentifier = configServiceGroupIdentifierParam.Value != DBNull.Value ? (Guid?)configServiceGroupIdentifierParam.Value : default(System.Nullable<Guid>);
                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode ServiceGroupDetailsSetCompletedRegistration(bool completedRegistration)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceGroupDetailsSetCompletedRegistration()");
            try
            {
                this.TransactionProvider.Execute(
                    "TX$ServiceGroupDetailsSetCompletedRegistration",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceGroupDetailsSetCompletedRegistrationTransaction(
                            transaction,
                            completedRegistration);
                    });
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceGroupDetailsSetCompletedRegistration(): FAILED: {0}", ex);
                ProcessUnhandledException("ServiceGroupDetailsSetCompletedRegistration", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceGroupDetailsSetCompletedRegistration(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceGroupDetailsSetCompletedRegistrationTransaction(
            FenvavelTx transaction,
            bool completedRegistration)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceGroupDetailsSetCompletedRegistration"))
            {
                transaction.AddInParam(command, "CompletedRegistration", completedRegistration);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode ServiceGroupDetailsGetCompletedRegistration(out bool completedRegistration)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> ServiceGroupDetailsGetCompletedRegistration()");

            try
            {
                bool completedRegistrationLocal = false;

                this.TransactionProvider.Execute(
                    "TX$ServiceGroupDetailsGetCompletedRegistration",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.ServiceGroupDetailsGetCompletedRegistrationTransaction(
                            transaction,
                            out completedRegistrationLocal);
                    });

                completedRegistration = completedRegistrationLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** ServiceGroupDetailsGetCompletedRegistration(): FAILED: {0}", ex);
                ProcessUnhandledException("ServiceGroupDetailsGetCompletedRegistration", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< ServiceGroupDetailsGetCompletedRegistration(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode ServiceGroupDetailsGetCompletedRegistrationTransaction(
            FenvavelTx transaction,
            out bool completedRegistration)
        {
            using (DbCommand command = transaction.GetStoredProcedure("ServiceGroupDetailsGetCompletedRegistration"))
            {
                DbParameter completedRegistrationParam = transaction.AddOutParam(command, "CompletedRegistration", DbType.Boolean);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                completedRegistration = (bool)completedRegistrationParam.Value;
                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode TaskGetTaskLevelState(Guid taskId, out string implementation, out int notification)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> TaskGetTaskLevelState()");

            try
            {
                string implementationLocal = null;
                int notificationLocal = 0;

                this.TransactionProvider.Execute(
                    "TX$TaskGetTaskLevelState",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.TaskGetTaskLevelStateTransaction(
                            transaction,
                            taskId,
                            out implementationLocal,
                            out notificationLocal);
                    });

                implementation = implementationLocal;
                notification = notificationLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** TaskGetTaskLevelState(): FAILED: {0}", ex);
                ProcessUnhandledException("TaskGetTaskLevelState", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< TaskGetTaskLevelState(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode TaskGetTaskLevelStateTransaction(
            FenvavelTx transaction,
            Guid taskId,
            out string implementation,
            out int notification)
        {
            using (DbCommand command = transaction.GetStoredProcedure("TaskGetTaskLevelState"))
            {
                transaction.AddInParam(command, "TaskId", taskId);
                DbParameter implementationParam = transaction.AddOutParam(command, "Implementation", DbType.String, Int32.MaxValue);
                DbParameter notificationParam = transaction.AddOutParam(command, "Notification", DbType.Int32);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                implementation = implementationParam.Value != DBNull.Value ? (string)implementationParam.Value : default(string);
                notification = (int)notificationParam.Value;
                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode TaskSetNotification(Guid taskId, int notification)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> TaskSetNotification()");
            try
            {
                this.TransactionProvider.Execute(
                    "TX$TaskSetNotification",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.TaskSetNotificationTransaction(
                            transaction,
                            taskId,
                            notification);
                    });
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** TaskSetNotification(): FAILED: {0}", ex);
                ProcessUnhandledException("TaskSetNotification", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< TaskSetNotification(): returns {0}", returnValue);
            return returnValue;
        }

        protected SqlReturnCode TaskSetNotificationTransaction(
            FenvavelTx transaction,
            Guid taskId,
            int notification)
        {
            using (DbCommand command = transaction.GetStoredProcedure("TaskSetNotification"))
            {
                transaction.AddInParam(command, "TaskId", taskId);
                transaction.AddInParam(command, "Notification", notification);

                int returnValueLocal = transaction.ExecuteRetInt(command);

                return (SqlReturnCode)returnValueLocal;
            }
        }

        public SqlReturnCode TaskSetMetadata(
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> TaskSetMetadata({0}, {1}, {2}, {3}, {4})", objectId, objectName, name, value, allowUpdate);

            try
            {
                if (name == null)
                {
                    throw new System.ArgumentNullException("name");
                }

                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }

                Metadata oldMetadataLocal = null;
                Metadata newMetadataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$TaskSetMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.TaskSetMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            name,
                            value,
                            allowUpdate,
                            out oldMetadataLocal,
                            out newMetadataLocal);
                    });

                oldMetadata = oldMetadataLocal;
                newMetadata = newMetadataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** TaskSetMetadata({0}, {1}, {2}, {3}, {4}): FAILED: {5}", objectId, objectName, name, value, allowUpdate, ex);
                ProcessUnhandledException("TaskSetMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< TaskSetMetadata(oldMetadata={0}, newMetadata={1}): returns {2}", oldMetadata, newMetadata, returnValue);
            return returnValue;
        }

        protected SqlReturnCode TaskSetMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata)
        {
            using (DbCommand command = transaction.GetStoredProcedure("TaskSetMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                transaction.AddInParam(command, "Name", name);
                transaction.AddInParam(command, "Value", value);
                transaction.AddInParam(command, "AllowUpdate", allowUpdate);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.TaskSetMetadataReader(
                        transaction,
                        out oldMetadata,
                        out newMetadata,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode TaskRemoveMetadata(Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> TaskRemoveMetadata({0}, {1}, {2})", objectId, objectName, name);

            try
            {
                Metadata oldMetadataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$TaskRemoveMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.TaskRemoveMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            name,
                            out oldMetadataLocal);
                    });

                oldMetadata = oldMetadataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** TaskRemoveMetadata({0}, {1}, {2}): FAILED: {3}", objectId, objectName, name, ex);
                ProcessUnhandledException("TaskRemoveMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< TaskRemoveMetadata(oldMetadata={0}): returns {1}", oldMetadata, returnValue);
            return returnValue;
        }

        protected SqlReturnCode TaskRemoveMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            string name,
            out Metadata oldMetadata)
        {
            using (DbCommand command = transaction.GetStoredProcedure("TaskRemoveMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                transaction.AddInParam(command, "Name", name);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.TaskRemoveMetadataReader(
                        transaction,
                        out oldMetadata,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode TaskGetMetadata(Guid objectId, string objectName, out Metadata[] results)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> TaskGetMetadata({0}, {1})", objectId, objectName);

            try
            {
                Metadata[] resultsLocal = null;

                this.TransactionProvider.Execute(
                    "TX$TaskGetMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.TaskGetMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            out resultsLocal);
                    });

                results = resultsLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** TaskGetMetadata({0}, {1}): FAILED: {2}", objectId, objectName, ex);
                ProcessUnhandledException("TaskGetMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< TaskGetMetadata(Metadata={0}): returns {1}", results, returnValue);
            return returnValue;
        }

        protected SqlReturnCode TaskGetMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            out Metadata[] results)
        {
            using (DbCommand command = transaction.GetStoredProcedure("TaskGetMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, false))
                {
                    return this.TaskGetMetadataReader(
                        transaction,
                        out results,
                        spCallResults);
                }
            }
        }

        public SqlReturnCode WorkflowSetMetadata(
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> WorkflowSetMetadata({0}, {1}, {2}, {3}, {4})", objectId, objectName, name, value, allowUpdate);

            try
            {
                if (name == null)
                {
                    throw new System.ArgumentNullException("name");
                }

                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }

                Metadata oldMetadataLocal = null;
                Metadata newMetadataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$WorkflowSetMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.WorkflowSetMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            name,
                            value,
                            allowUpdate,
                            out oldMetadataLocal,
                            out newMetadataLocal);
                    });

                oldMetadata = oldMetadataLocal;
                newMetadata = newMetadataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** WorkflowSetMetadata({0}, {1}, {2}, {3}, {4}): FAILED: {5}", objectId, objectName, name, value, allowUpdate, ex);
                ProcessUnhandledException("WorkflowSetMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< WorkflowSetMetadata(oldMetadata={0}, newMetadata={1}): returns {2}", oldMetadata, newMetadata, returnValue);
            return returnValue;
        }

        protected SqlReturnCode WorkflowSetMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata)
        {
            using (DbCommand command = transaction.GetStoredProcedure("WorkflowSetMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                transaction.AddInParam(command, "Name", name);
                transaction.AddInParam(command, "Value", value);
                transaction.AddInParam(command, "AllowUpdate", allowUpdate);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.WorkflowSetMetadataReader(
                        transaction,
                        out oldMetadata,
                        out newMetadata,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode WorkflowRemoveMetadata(Guid objectId, string objectName, string name, out Metadata oldMetadata)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> WorkflowRemoveMetadata({0}, {1}, {2})", objectId, objectName, name);

            try
            {
                Metadata oldMetadataLocal = null;

                this.TransactionProvider.Execute(
                    "TX$WorkflowRemoveMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.WorkflowRemoveMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            name,
                            out oldMetadataLocal);
                    });

                oldMetadata = oldMetadataLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** WorkflowRemoveMetadata({0}, {1}, {2}): FAILED: {3}", objectId, objectName, name, ex);
                ProcessUnhandledException("WorkflowRemoveMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< WorkflowRemoveMetadata(oldMetadata={0}): returns {1}", oldMetadata, returnValue);
            return returnValue;
        }

        protected SqlReturnCode WorkflowRemoveMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            string name,
            out Metadata oldMetadata)
        {
            using (DbCommand command = transaction.GetStoredProcedure("WorkflowRemoveMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                transaction.AddInParam(command, "Name", name);
                DbParameter storedProcedureReturnValueLocal;
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, out storedProcedureReturnValueLocal))
                {
                    return this.WorkflowRemoveMetadataReader(
                        transaction,
                        out oldMetadata,
                        spCallResults,
                        storedProcedureReturnValueLocal);
                }
            }
        }

        public SqlReturnCode WorkflowGetMetadata(Guid objectId, string objectName, out Metadata[] results)
        {
            SqlReturnCode returnValue = SqlReturnCode.Success;
            this.DalLog.TraceEntryExit("DAL >>> WorkflowGetMetadata({0}, {1})", objectId, objectName);

            try
            {
                Metadata[] resultsLocal = null;

                this.TransactionProvider.Execute(
                    "TX$WorkflowGetMetadata",
                    (FenvavelTx transaction) =>
                    {
                        returnValue = this.WorkflowGetMetadataTransaction(
                            transaction,
                            objectId,
                            objectName, 
                            out resultsLocal);
                    });

                results = resultsLocal;
            }
            catch (Exception ex)
            {
                this.DalLog.TraceErr("DAL *** WorkflowGetMetadata({0}, {1}): FAILED: {2}", objectId, objectName, ex);
                ProcessUnhandledException("WorkflowGetMetadata", ex);
                throw;
            }

            this.DalLog.TraceEntryExit("DAL <<< WorkflowGetMetadata(Metadata={0}): returns {1}", results, returnValue);
            return returnValue;
        }

        protected SqlReturnCode WorkflowGetMetadataTransaction(
            FenvavelTx transaction,
            Guid objectId,
            string objectName,
            out Metadata[] results)
        {
            using (DbCommand command = transaction.GetStoredProcedure("WorkflowGetMetadata"))
            {
                transaction.AddInParam(command, "ObjectId", objectId);
                transaction.AddInParam(command, "ObjectName", objectName);
                using (DbDataReader spCallResults = transaction.ExecuteQuery(command, CommandBehavior.SingleResult, false))
                {
                    return this.WorkflowGetMetadataReader(
                        transaction,
                        out results,
                        spCallResults);
                }
            }
        }        

        private static void ProcessUnhandledException(string methodName, Exception ex)
        {
            if (ex is ArgumentException ||
                ex is ArgumentNullException ||
                ex is DALException)
            {
                return;
            }

            throw new DALDataStoreException(
                string.Concat(methodName, ": ", "Unhandled Error"),
                ex);
        }
    }
}
