/*
 * Declares the WCF service contracts for managing a service, its secondary data stores, its
 * service-group registration and its workflow tasks, plus two enums for task state and SQL return
 * codes. Every operation returns a ReturnRecord and hands any further results back through out
 * parameters, which WCF carries in the reply message. Each operation sets its SOAP Action and
 * ReplyAction explicitly, so the names on the wire come from those strings and not from the C#
 * interface or method names. Operations that change configuration also take a nullable logging id.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    #region Interface Definitions

    [ServiceContract]
    [AdminOperation(Name = "GetService")]
    public interface IManagement
    {
        #region Autocreated interface methods

        /// <summary>
        /// The Action strings use the IManagementSdk prefix although the interface is named
        /// IManagement. Clients match on these strings, so editing one breaks existing callers,
        /// while renaming a C# member does not.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IManagementSdk/GetServiceStatus",
                           ReplyAction="http://tempuri.org/IManagementSdk/GetServiceStatusResponse")]
        [NotGenerated(Options=NotGeneratedOptions.Cmdlet)]
        [AdminOperation(LocalAdminStates=unchecked((ServiceRegistrationStates)ServiceRegistrationNonClusterStates.All), Demand=true)]
        ReturnRecord GetServiceStatus(out ServiceStatus status, out Dictionary<string,string> errorData);

        /// <summary>
        /// Applies one property dictionary to a batch of object ids and returns a results
        /// dictionary; allowUpdate is the only flag. RemoveServiceMetadata below takes the same
        /// inputs without the flag and without results.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IManagementSdk/SetServiceMetadata",
                           ReplyAction="http://tempuri.org/IManagementSdk/SetServiceMetadataResponse")]
        [AdminOperation(Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord SetServiceMetadata(Guid[] objectIds, string objectName, Dictionary<string,string> properties, bool allowUpdate, Nullable<Guid> loggingId, out Dictionary<string,string> results);

        [OperationContract(Action="http://tempuri.org/IManagementSdk/RemoveServiceMetadata",
                           ReplyAction="http://tempuri.org/IManagementSdk/RemoveServiceMetadataResponse")]
        [AdminOperation(Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord RemoveServiceMetadata(Guid[] objectIds, string objectName, Dictionary<string,string> properties, Nullable<Guid> loggingId);

        #endregion
    }

    /// <summary>
    /// The Action strings here use the ISecondaryDataStoreSdk prefix, which differs from the
    /// interface name.
    /// </summary>
    [ServiceContract]
    public interface IMultipleDataStore
    {
        #region Autocreated interface methods

        /// <summary>
        /// The unchecked cast converts ServiceRegistrationNonClusterStates.All to
        /// ServiceRegistrationStates inside a constant expression. Without unchecked, the compiler
        /// would reject the cast if the value did not fit the target's underlying type.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/ISecondaryDataStoreSdk/GetDataStore",
                           ReplyAction="http://tempuri.org/ISecondaryDataStoreSdk/GetDataStoreResponse")]
        [AdminOperation(LocalAdminStates=unchecked((ServiceRegistrationStates)ServiceRegistrationNonClusterStates.All), Demand=true)]
        [NotGenerated(Options=NotGeneratedOptions.Cmdlet)]
        ReturnRecord GetDataStore(out DataStoreConfiguration[] dataStores);

        /// <summary>
        /// The data store is named by a string, not a Guid, and the service status after the reset
        /// is returned as an out value.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/ISecondaryDataStoreSdk/ResetDataStore",
                           ReplyAction="http://tempuri.org/ISecondaryDataStoreSdk/ResetDataStoreResponse")]
        [AdminOperation(Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord ResetDataStore(string dataStore, Nullable<Guid> loggingId, out ServiceStatus status);
        
        #endregion
    }

    [ServiceContract]
    public interface IRegistration
    {
        #region Autocreated interface methods

        /// <summary>
        /// Takes an array of service instances and a logging id, and returns only a ReturnRecord.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IRegistrationSdk/ResetServiceGroupMembership",
                           ReplyAction="http://tempuri.org/IRegistrationSdk/ResetServiceGroupMembershipResponse")]
        [AdminOperation(LocalAdminStates=unchecked((ServiceRegistrationStates)ServiceRegistrationNonClusterStates.All), Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord ResetServiceGroupMembership(InterServiceManager.Types.ServiceInstance[] configInterServiceInstance, Nullable<Guid> loggingId);

        #endregion

        /// <summary>
        /// Sits outside the autocreated region. Its AdminOperation name GetServiceInstance differs
        /// from the method name, and it passes the Registered state where the other read operations
        /// pass All.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IRegistrationSdk/GetServiceInstances",
                           ReplyAction="http://tempuri.org/IRegistrationSdk/GetServiceInstancesResponse")]
        [AdminOperation(Name = "GetServiceInstance", LocalAdminStates = unchecked((ServiceRegistrationStates)ServiceRegistrationNonClusterStates.Registered), Demand = true)]
        ReturnRecord GetServiceInstances(out InterServiceManager.Types.ServiceInstance[] serviceInstances);
    }

    /// <summary>
    /// Besides the GetTask name, the contract lists TaskTerminatingError and Task through two
    /// ServiceContractType attributes.
    /// </summary>
    [ServiceContract]
    [AdminOperation(Name = "GetTask")]
    [ServiceContractType(typeof(TaskTerminatingError))]
    [ServiceContractType(typeof(Task))]
    public interface ITask
    {
        #region Autocreated interface methods

        [OperationContract(Action="http://tempuri.org/IWorkflowSdk/SetTaskMetadata",
                           ReplyAction="http://tempuri.org/IWorkflowSdk/SetTaskMetadataResponse")]
        [AdminOperation(Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord SetTaskMetadata(Guid[] objectIds, string objectName, Dictionary<string,string> properties, bool allowUpdate, Nullable<Guid> loggingId, out Dictionary<string,string> results);

        [OperationContract(Action="http://tempuri.org/IWorkflowSdk/RemoveTaskMetadata",
                           ReplyAction="http://tempuri.org/IWorkflowSdk/RemoveTaskMetadataResponse")]
        [AdminOperation(Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord RemoveTaskMetadata(Guid[] objectIds, string objectName, Dictionary<string,string> properties, Nullable<Guid> loggingId);

        /// <summary>
        /// The C# method and its Action string say Workflow, but the AdminOperation Name gives a
        /// Task-style name, as do the following operations (GetTaskStatus, RemoveTask, SwitchTask).
        /// The task is identified by its Guid.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWorkflowSdk/StopWorkflow",
                           ReplyAction="http://tempuri.org/IWorkflowSdk/StopWorkflowResponse")]
        [AdminOperation(Name="StopTask", Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord StopWorkflow(Guid task, Nullable<Guid> loggingId);

        /// <summary>
        /// Status comes back as two separate booleans, isComplete and wasSuccess, rather than as a
        /// TaskStatus value.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWorkflowSdk/GetWorkflowStatus",
                           ReplyAction="http://tempuri.org/IWorkflowSdk/GetWorkflowStatusResponse")]
        [AdminOperation(Name="GetTaskStatus", Demand=true)]
        ReturnRecord GetWorkflowStatus(Guid task, out bool isComplete, out bool wasSuccess);

        [OperationContract(Action="http://tempuri.org/IWorkflowSdk/ClearWorkflow",
                           ReplyAction="http://tempuri.org/IWorkflowSdk/ClearWorkflowResponse")]
        [AdminOperation(Name = "RemoveTask", Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord ClearWorkflow(Guid task, Nullable<Guid> loggingId);

        /// <summary>
        /// Unlike the other task operations, this one is keyed by a host string rather than a task
        /// Guid.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWorkflowSdk/SwitchWorkflows",
                           ReplyAction="http://tempuri.org/IWorkflowSdk/SwitchWorkflowsResponse")]
        [AdminOperation(Name="SwitchTask", Demand=true)]
        [ConfigurationLogging()]
        ReturnRecord SwitchWorkflows(string host, Nullable<Guid> loggingId);

        #endregion
    }

    #endregion

    #region custom enum definitions

    /// <summary>
    /// Members take the implicit values 0 to 6 in declaration order. Inserting or reordering a
    /// member therefore changes the numeric value of every member after it.
    /// </summary>
    public enum TaskStatus
    {
        None,             // no execution defined on task
        Running,          // workflow is currently running
        Canceling,        // workflow in the process of stopping
        Canceled,         // workflow was manually stopped
        Finished,         // workflow ran until completion without errors
        Pausing,          // workflow waiting at a breakpoint
        Paused,           // workflow was paused at a breakpoint
    }

    [Obrotro.Fma.Sdk.Dal.SQLDefine("RC")]
    public enum SqlReturnCode
    {
        /// <summary>
        /// Success is 0 and Failure is -1. The FMA-specific codes below use negative values
        /// starting at -100.
        /// </summary>
        Success = 0,
        Failure = -1,

        // FMA return codes
        DuplicateObject = -100,
        UnknownSdkObject = -101,

        /// <summary>
        /// AlreadyExist and ElementNotFound are aliases that share -100 and -101 with
        /// DuplicateObject and UnknownSdkObject. Each alias compares equal to its original, an
        /// alias and its original cannot both be case labels in one switch, and ToString on either
        /// value may print either name.
        /// </summary>
        AlreadyExist = DuplicateObject,

        ElementNotFound = UnknownSdkObject,
    }

    #endregion

} // namespace
