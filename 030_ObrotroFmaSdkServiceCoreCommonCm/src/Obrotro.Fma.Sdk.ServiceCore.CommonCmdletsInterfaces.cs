/*
 * Declares the shared wire types, enums and interfaces for common service operations:
 * configuration name/value records, schema requests, data-store settings, service and task
 * snapshots, and task failure details. All data records carry explicit data-contract names and one
 * shared namespace, so their serialized shape does not depend on the CLR class or namespace names.
 * ServiceContractTypeHelper builds a known-type list by reflecting over interfaces tagged with
 * ServiceContractTypeAttribute. TaskTerminatingError turns an exception chain into one message and
 * a string dictionary. The interfaces declare data-layer calls and service operations, and carry
 * attributes that set each call's kind, traced parameters, admin naming and fixed Action strings.
 */
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Fma.Sdk.Dal;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets {
    
    
    /// <summary>
    /// One named configuration value. The explicit contract Name and Namespace keep the serialized
    /// form fixed even if this class is renamed or moved to another CLR namespace.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceConfigurationData", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    public class ServiceConfigurationData {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Groups the schema request inputs into one object for GetDBSchemaUsingConfiguration. It
    /// covers the same inputs GetSchemas takes as separate parameters, plus DatabaseRights and
    /// AzureDatabase. Because it implements IExtensibleDataObject, members that a newer sender adds
    /// and this class lacks are kept in ExtensionData and written back when the object is
    /// serialized again.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="SchemaConfiguration", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    public class SchemaConfiguration : object, System.Runtime.Serialization.IExtensibleDataObject {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseName {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServiceGroupName {
            get;
            set;
        }
        
        /// <summary>
        /// Held as free text, not as a ScriptTypes value, so serialization accepts any string here.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ScriptType {
            get;
            set;
        }
        
        /// <summary>
        /// Defaults to false when a sender omits the member.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool LocalDatabase {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Sid {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DataStore {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseRights {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool AzureDatabase {
            get;
            set;
        }
        
        /// <summary>
        /// Not marked as a data member: the serializer fills and reads this property itself to
        /// carry unknown members through a round trip. It is virtual, so subclasses may override
        /// it.
        /// </summary>
        public virtual System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Connection and status details for one data store. Unlike SchemaConfiguration it does not
    /// implement IExtensibleDataObject, so incoming members it does not declare are dropped on
    /// deserialization.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DataStoreConfiguration", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    [System.ComponentModel.DescriptionAttribute("Obrotro.Fma.Sdk.Dal.DatabaseType:thumbprint=HCQQRYw3ZVaTQ5zkwqB+sUI7USQrnnh0SngQiA0Aq28=;Obrotro" +
        ".Fma.Sdk.Utilities.Service.ServiceStatus:thumbprint=3HNhbzsa3PEddO06UEwGNo1g4pRSE5o6KKmkSckZlhc=")]
    public class DataStoreConfiguration {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DataStore {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SchemaName {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ConnectionString {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Provider {
            get;
            set;
        }
        
        /// <summary>
        /// The enum value is serialized by member name, so both sides need matching definitions of
        /// DatabaseType.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrotro.Fma.Sdk.Dal.DatabaseType DatabaseType {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrotro.Fma.Sdk.Utilities.Service.ServiceStatus Status {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Snapshot of one service instance: identity, host, state, timing, versions and metadata.
    /// Every property is a serialized data member.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Service", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    public class Service {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Uid {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid ServiceHostId {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DNSName {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MachineName {
            get;
            set;
        }
        
        /// <summary>
        /// A new instance starts as Off, because Off is 0 in ServiceState and 0 is the default for
        /// an enum field.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrotro.Fma.Sdk.ServiceCore.ServiceState CurrentState {
            get;
            set;
        }
        
        /// <summary>
        /// The shown code sets no DateTimeKind, so the value keeps whatever kind the sender used.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastStartTime {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastActivityTime {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OSType {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OSVersion {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServiceVersion {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseUserName {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SID {
            get;
            set;
        }
        
        /// <summary>
        /// Plain array with no initializer, so it is null unless set.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ActiveSiteServices {
            get;
            set;
        }
        
        /// <summary>
        /// Also null until assigned. Keys are compared with the dictionary's default ordinal string
        /// comparer.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, string> MetadataMap {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Tags an interface with a type to add to the known-type list built by
    /// ServiceContractTypeHelper. AllowMultiple lets one interface list several types.
    /// Inherited=false, together with the helper reading attributes without inheritance, means only
    /// attributes declared on each interface itself are counted.
    /// </summary>
    [System.AttributeUsageAttribute(System.AttributeTargets.Interface, Inherited=false, AllowMultiple=true)]
    public sealed class ServiceContractTypeAttribute : System.Attribute {
        
        /// <summary>
        /// A null type is accepted here; the helper drops such entries later.
        /// </summary>
        public ServiceContractTypeAttribute(System.Type type) {
            this.Type = type;
        }
        
        /// <summary>
        /// Private setter: the type is fixed once the attribute is constructed.
        /// </summary>
        public System.Type Type {
            get;
            private set;
        }
    }
    
    /// <summary>
    /// Builds a known-type list for the contract family rooted at T. The ICustomAttributeProvider
    /// parameter matches the method shape that ServiceKnownTypeAttribute expects for a known-type
    /// provider method.
    /// </summary>
    public static class ServiceContractTypeHelper<T> where T : class {
        
        /// <summary>
        /// The provider argument is not used; the result depends only on T and the types in T's
        /// assembly.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<System.Type> GetKnownTypes(System.Reflection.ICustomAttributeProvider provider) {
            Type baseInterface = typeof(T);
            Type attributeType = typeof(ServiceContractTypeAttribute);
            // Scans every type in T's assembly, keeps interfaces assignable to T (T itself
            // included when it is an interface), reads the ServiceContractTypeAttribute instances
            // declared directly on each, drops null Type values, and unions the rest with
            // string[]. Union removes duplicates: if two tagged interfaces both name type A, the
            // result is {A, string[]}. A type load failure in the assembly makes GetTypes throw
            // ReflectionTypeLoadException, which propagates to the caller.
            return System.Linq.Enumerable.Union(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(baseInterface.Assembly.GetTypes(), type => (type.IsInterface && baseInterface.IsAssignableFrom(type))), type => System.Linq.Enumerable.Cast<ServiceContractTypeAttribute>(type.GetCustomAttributes(attributeType, false))), attribute => (attribute.Type != null)), attribute => attribute.Type), new System.Type[] {
                        typeof(System.String[])});
        }
    }
    
    /// <summary>
    /// A task record for transfer. The known type lets the serializer accept WorkflowStatus values
    /// where a member is typed object, as in ExtendedProperties.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Task", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Workflow.Runtime.WorkflowStatus))]
    public class Task {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid TaskId {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime DateStarted {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Active {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Host {
            get;
            set;
        }
        
        /// <summary>
        /// Type and Implementation have no DataMember attribute, so they are not serialized: after
        /// a transfer the receiver sees 0 and null.
        /// </summary>
        public int Type {
            get;
            set;
        }
        
        public string Implementation {
            get;
            set;
        }
        
        /// <summary>
        /// Values are typed object, so each concrete value type must be known to the serializer, or
        /// serialization fails.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, object> ExtendedProperties {
            get;
            set;
        }
        
        /// <summary>
        /// Metadata and MetadataMap are separate members; nothing in this class keeps one in step
        /// with the other.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata[] Metadata {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, string> MetadataMap {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Details of why a task ended with an error: an identifier, a message, string-keyed data and
    /// the operation name. The factory methods below are the only builders shown.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskTerminatingError", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    public class TaskTerminatingError {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorId {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage {
            get;
            set;
        }
        
        /// <summary>
        /// Null when built from the string overload with a null errorData; the exception overload
        /// always sets a dictionary, which may be empty.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, string> ErrorData {
            get;
            set;
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Operation {
            get;
            set;
        }
        
        /// <summary>
        /// ErrorId comes from the enum's ToString: ServiceState.Failed gives "Failed", and a value
        /// with no defined name gives its number as text. A null taskState throws
        /// NullReferenceException before anything is built.
        /// </summary>
        public static TaskTerminatingError CreateTerminatingError(string operation, System.Enum taskState, string message, System.Collections.Generic.Dictionary<string, string> errorData) {
            return CreateTerminatingError(operation, taskState.ToString(), message, errorData);
        }
        
        /// <summary>
        /// Copies the arguments into a new record as given. errorData is stored by reference, so
        /// later changes the caller makes to that dictionary show in the error.
        /// </summary>
        public static TaskTerminatingError CreateTerminatingError(string operation, string stateOrExceptionTypeName, string message, System.Collections.Generic.Dictionary<string, string> errorData) {
            return new TaskTerminatingError {
                Operation = operation,
                ErrorId = stateOrExceptionTypeName,
                ErrorMessage = message,
                ErrorData = errorData
            };
        }
        
        /// <summary>
        /// Flattens an exception into a TaskTerminatingError: it unwraps one workflow-termination
        /// wrapper, joins the distinct messages of the chain, and copies each non-empty public
        /// property value into ErrorData as text. A null fault throws NullReferenceException on the
        /// first GetType call.
        /// </summary>
        public static TaskTerminatingError CreateTerminatingError(string operation, Exception fault) {
            // The type is matched by full name with an ordinal comparison, so System.Activities
            // need not be referenced here. Only one wrapper level is removed, and only when an
            // inner exception exists.
            if ((fault.GetType().FullName.Equals("System.Activities.Statements.WorkflowTerminatedException", StringComparison.Ordinal) && (fault.InnerException != null))) {
                fault = fault.InnerException;
            }
            
            // Collects messages from the outermost exception to the innermost.
            List<string> messages = new List<string>();
            // Example: an error "Load failed" wrapping "Timeout" gives the list ["Load failed",
            // "Timeout"].
            for (Exception currentEx = fault; (currentEx != null); currentEx = currentEx.InnerException) {
                messages.Add(currentEx.Message);
            }
            
            // ErrorId is the simple type name of the unwrapped fault, for example
            // "TimeoutException". Repeated messages are dropped before joining, and the parts are
            // separated by a NUL character, so "A" wrapping "B" wrapping "A" yields "A", NUL, "B".
            TaskTerminatingError taskDetails = new TaskTerminatingError {
                Operation = operation,
                ErrorId = fault.GetType().Name,
                ErrorMessage = string.Join("\0", messages.Distinct().ToArray()),
                ErrorData = new Dictionary<string, string>()
            };
            // Reads every public property of the fault's runtime type, including inherited ones
            // such as Message, Source, StackTrace, Data and InnerException. An exception thrown by
            // any getter propagates out of this method.
            Array.ForEach(fault.GetType().GetProperties(), info => {
                            object rawData = info.GetValue(fault, null);
                            if ((rawData != null)) {
                                // Both casts are tried first; a dictionary is tested before the
                                // general collection case because every IDictionary is also
                                // IEnumerable, and enumerating it directly would give
                                // DictionaryEntry texts.
                                System.Collections.IEnumerable enumData = (rawData as System.Collections.IEnumerable);
                                System.Collections.IDictionary dictData = (rawData as System.Collections.IDictionary);
                                // Stays null for scalar values, which are then rendered with
                                // ToString.
                                System.Collections.Generic.IEnumerable<string> subData = null;
                                if ((dictData != null)) {
                                    // Each entry becomes "key = value". A null value in the
                                    // dictionary gives an empty value text.
                                    subData = (dictData.Keys.Cast<object>()).Select(k => (k.ToString() + (" = " + Convert.ToString(dictData[k]))));
                                }
                                else if (((enumData != null) 
                                            && !(rawData is string))) {
                                    // A null element of the collection gives an empty string.
                                    subData = (enumData.Cast<object>()).Select(x => Convert.ToString(x));
                                }
                                
                                // Collections are joined with "; ". For example, Data holding
                                // code=5 and x=null gives "code = 5; x = ". An empty collection
                                // gives an empty string.
                                string data = ((subData == null) ? rawData.ToString() : string.Join("; ", subData.ToArray()));
                                // Empty or whitespace-only texts are skipped, so an empty Data
                                // dictionary adds no "Data" entry.
                                if (!string.IsNullOrEmpty(data.Trim())) {
                                    // Keyed by property name through the indexer, so a repeated
                                    // name overwrites the earlier entry instead of throwing.
                                    taskDetails.ErrorData[info.Name] = data;
                                }
                            }
                            });
            return taskDetails;
        }
        
        /// <summary>
        /// Returns the joined message text, which may contain NUL separators, or null when
        /// ErrorMessage was never set.
        /// </summary>
        public override string ToString() {
            return this.ErrorMessage;
        }
    }
}
namespace Obrotro.Fma.Sdk.ServiceCore {
    
    
    /// <summary>
    /// The values are powers of two but the enum has no Flags attribute, so a combined value such
    /// as 3 prints as "3" rather than as names. Database, FullDatabase and Create all equal 1, so
    /// they compare equal, and which of the three names ToString returns for 1 is not fixed.
    /// </summary>
    [System.ComponentModel.DescriptionAttribute("thumbprint=jNlJpNW+hE6og4eI5F+HSuRQevzWZDZKrIoAC1FUTpA=")]
    public enum ScriptTypes {
        
        Database = 1,
        
        /// <summary>
        /// Alias of Database: same value 1.
        /// </summary>
        FullDatabase = 1,

        /// <summary>The script that creates the database: the same as Database.</summary>
        Create = 1,
        
        Instance = 2,
        
        Login = 4,
        
        Evict = 8,

        /// <summary>
        /// The default value of a ScriptTypes field.
        /// </summary>
        None = 0,

        AuthenticateDatabase = 16,
    }
    
    /// <summary>
    /// State of a service. Failed is negative, so code that orders states numerically puts it below
    /// Off.
    /// </summary>
    [System.ComponentModel.DescriptionAttribute("thumbprint=Pt7aZ6MtsXD1tuQs2Vny1xY77QWYPhO8YV6py42h7Ag=")]
    public enum ServiceState {
        
        Failed = -1,
        
        /// <summary>
        /// Default for a ServiceState field, as in Service.CurrentState before it is set.
        /// </summary>
        Off = 0,
        
        On = 1,
        
        Active = 2,
    }
    
    /// <summary>
    /// The progress and timing contract a long-running task exposes. Type and Status are read-only
    /// here; the other members can also be set.
    /// </summary>
    public interface ILongRunningTask {
        
        /// <summary>
        /// Unique ID of Task.
        /// </summary>
        System.Guid TaskId {
            get;
            set;
        }
        
        /// <summary>
        /// Type of Task, e.g. DBVervionChange or DBCopy.
        /// </summary>
        string Type {
            // Text here, while the Task class carries Type as an int that is not serialized.
            get;
        }
        
        /// <summary>
        /// High level state of the task.
        /// </summary>
        Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.TaskStatus InternalStatus {
            get;
            set;
        }
        
        /// <summary>
        /// Status of the Task, matches the Name property on the Workflow Library Workflow Step.
        /// </summary>
        string Status {
            get;
        }
        
        /// <summary>
        /// Description of the currently running operation.
        /// </summary>
        string CurrentOperation {
            get;
            set;
        }
        
        /// <summary>
        /// Indicates progress of the task between 0.0 and 1.0.
        /// </summary>
        System.Nullable<double> TaskProgress {
            // Nullable, so a task can leave its progress unset.
            get;
            set;
        }
        
        /// <summary>
        /// DateTime in UTC of the estimated time that the task will complete.
        /// </summary>
        System.Nullable<System.DateTime> TaskExpectedCompletion {
            get;
            set;
        }
        
        /// <summary>
        /// DateTime in UTC indicating the last time this Task's information was updated.
        /// </summary>
        System.DateTime LastUpdateTime {
            get;
            set;
        }
        
        /// <summary>
        /// Total time this Task has been in active execution (in seconds). Does not include duration of Task pauses.
        /// </summary>
        uint ActiveElapsedTime {
            // As a uint it holds up to 4,294,967,295 seconds, about 136 years, and cannot be
            // negative.
            get;
            set;
        }
        
        /// <summary>
        /// DateTime indicating when this Task was started.
        /// </summary>
        System.Nullable<System.DateTime> DateStarted {
            get;
            set;
        }
        
        /// <summary>
        /// DateTime indicating when this Task finished.
        /// </summary>
        System.Nullable<System.DateTime> DateFinished {
            get;
            set;
        }
        
        /// <summary>
        /// If Internal State is Failed this will contain additional detail.
        /// </summary>
        Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.TaskTerminatingError TerminatingError {
            // The CreateTerminatingError factory methods above build values of this type.
            get;
            set;
        }
    }
}
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets {
    /// <summary>
    /// Data-layer calls for configuration data, data-store connections, metadata, service
    /// locations, service group details and task state. Each DALAttribute sets the call kind
    /// (NonQuery, Scalar, Reader or Table). Results come back through out parameters; all calls but
    /// one return a SqlReturnCode. TraceIn and TraceOut mark the parameters named for tracing, with
    /// TraceOut giving the traced name.
    /// </summary>
    public interface ICommonCmdletsDalBase {
        /// <summary>
        /// Returns both the previous and the new record, so a caller can log the change.
        /// </summary>
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode SetServiceConfigurationData([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string value, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldData")] out ServiceConfigurationData oldData, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("newData")] out ServiceConfigurationData newData);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode RemoveServiceConfigurationData([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldData")] out ServiceConfigurationData oldData);
        
        /// <summary>
        /// Scalar calls here set Epilog=false, unlike the NonQuery and Reader calls.
        /// </summary>
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode DataStoreGetConfiguration(string dataStore, out string connectionString);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode DataStoreSetConfiguration(string dataStore, string connectionString);
        
        /// <summary>
        /// The Service, Task and Workflow metadata calls share one shape: objectId and objectName
        /// pick the object, and name and value are marked NotNull.
        /// </summary>
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode ServiceSetMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.NotNullAttribute()] [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.NotNullAttribute()] [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string value, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] bool allowUpdate, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata oldMetadata, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("newMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata newMetadata);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode ServiceRemoveMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata oldMetadata);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Reader)]
        SqlReturnCode ServiceGetMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("Metadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata[] results);
        
        /// <summary>
        /// The only call returning void. The instances are passed as one parameter with DbType Xml.
        /// </summary>
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Table)]
        void ConfigurationServiceLocationReset([Obrotro.Fma.Sdk.Dal.SqlAttribute(DBType=System.Data.DbType.Xml)] System.Collections.Generic.IEnumerable<Obrotro.Fma.Sdk.InterServiceManager.Types.ServiceInstance> serviceInstances);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode ConfigurationServiceLocationGetLocations(out Obrotro.Fma.Sdk.InterServiceManager.Types.ServiceInstance[] configServiceInstances);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode ServiceGroupDetailsGetDetails(out string serviceGroupName, out System.Guid serviceGroupIdentifier);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode ServiceGroupDetailsSetConfigServiceGroup(System.Guid configServiceGroupIdentifier);
        
        /// <summary>
        /// Nullable out value, so the call can report that no group is set.
        /// </summary>
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode ServiceGroupDetailsGetConfigServiceGroup(out System.Nullable<System.Guid> configServiceGroupIdentifier);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode ServiceGroupDetailsSetCompletedRegistration(bool completedRegistration);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode ServiceGroupDetailsGetCompletedRegistration(out bool completedRegistration);
        
        /// <summary>
        /// Returns two values at once through out parameters.
        /// </summary>
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode TaskGetTaskLevelState(System.Guid taskId, out string implementation, out int notification);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Scalar, Epilog=false)]
        SqlReturnCode TaskSetNotification(System.Guid taskId, int notification);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode TaskSetMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.NotNullAttribute()] [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.NotNullAttribute()] [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string value, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] bool allowUpdate, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata oldMetadata, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("newMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata newMetadata);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode TaskRemoveMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata oldMetadata);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Reader)]
        SqlReturnCode TaskGetMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("Metadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata[] results);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode WorkflowSetMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.NotNullAttribute()] [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.NotNullAttribute()] [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string value, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] bool allowUpdate, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata oldMetadata, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("newMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata newMetadata);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.NonQuery)]
        SqlReturnCode WorkflowRemoveMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string name, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("oldMetadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata oldMetadata);
        
        [Obrotro.Fma.Sdk.Dal.DALAttribute(Obrotro.Fma.Sdk.Dal.Call.Reader)]
        SqlReturnCode WorkflowGetMetadata([Obrotro.Fma.Sdk.Dal.TraceInAttribute()] System.Guid objectId, [Obrotro.Fma.Sdk.Dal.TraceInAttribute()] string objectName, [Obrotro.Fma.Sdk.Dal.TraceOutAttribute("Metadata")] out Obrotro.Fma.Sdk.InterServiceManager.Types.Metadata[] results);
    }
    
    /// <summary>
    /// A single generic query operation. The records come back as object[], so each concrete record
    /// type must be known to the serializer.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute()]
    public interface ICommonGet {
        
        /// <summary>
        /// The Action strings name ICommonGetSdk, not this interface, so renaming the interface
        /// leaves the wire contract unchanged, and clients must send exactly these strings.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICommonGetSdk/CommonGet", ReplyAction="http://tempuri.org/ICommonGetSdk/CommonGetResponse")]
        ReturnRecord CommonGet(string operationName, System.Collections.Generic.IDictionary<string, object> arguments, System.Collections.Generic.IDictionary<string, object> variables, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, out int totalAvailableResultCount, out object[] records);
    }
    
    /// <summary>
    /// The interface-level admin name differs from both operation names below.
    /// </summary>
    [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Name="GetServiceConfigurationData")]
    [System.ServiceModel.ServiceContractAttribute()]
    public interface IConfigurationData {
        
        /// <summary>
        /// Setting a value requires an admin demand, and the call is marked for configuration
        /// logging, with loggingId passed in.
        /// </summary>
        [Obrotro.Fma.Sdk.ServiceCore.Common.ConfigurationLoggingAttribute()]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IConfigurationDataSdk/SetServiceConfigurationData", ReplyAction="http://tempuri.org/IConfigurationDataSdk/SetServiceConfigurationDataResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Demand=true)]
        ReturnRecord SetServiceConfigurationData(string name, string value, System.Nullable<System.Guid> loggingId, out Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.ServiceConfigurationData result);
        
        /// <summary>
        /// Same admin demand and logging markers as the set operation; attribute order does not
        /// matter in C#.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IConfigurationDataSdk/RemoveServiceConfigurationData", ReplyAction="http://tempuri.org/IConfigurationDataSdk/RemoveServiceConfigurationDataResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.ConfigurationLoggingAttribute()]
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Demand=true)]
        ReturnRecord RemoveServiceConfigurationData(string name, System.Nullable<System.Guid> loggingId);
    }
    
    /// <summary>
    /// Operations on data stores: version-change scripts, possible versions, schemas, connection
    /// strings, connection tests and added capabilities. Every operation is marked NotGenerated and
    /// AdminOperation.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute()]
    public interface IDataStore {
        
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute()]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/GetDBVersionChangeScript", ReplyAction="http://tempuri.org/IDataStoreSdk/GetDBVersionChangeScriptResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute()]
        ReturnRecord GetDBVersionChangeScript(string databaseName, System.Version targetVersion, string dataStore, out string script, out bool needsExclusive, out bool canUndo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/GetPossibleDBVersions", ReplyAction="http://tempuri.org/IDataStoreSdk/GetPossibleDBVersionsResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute()]
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Name="GetInstalledDBVersion")]
        ReturnRecord GetPossibleDBVersions(bool includeCurrent, bool includeUpgrades, bool includeDowngrades, bool includeUnreachable, string dataStore, out System.Version[] versions);
        
        /// <summary>
        /// The admin name GetDBSchema differs from the method name. Local admin use is allowed only
        /// in the Registered and DeferredRegistration states.
        /// </summary>
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Name="GetDBSchema", Demand=true, LocalAdminStates=(Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.Registered | Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.DeferredRegistration))]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/GetSchemas", ReplyAction="http://tempuri.org/IDataStoreSdk/GetSchemasResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute(Options=Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedOptions.ReturnsResults)]
        ReturnRecord GetSchemas(string databaseName, string serviceGroupName, string scriptType, bool localDatabase, string sid, string dataStore, out string schema);
        
        /// <summary>
        /// Its ReplyAction is the same as GetSchemas', so the replies of both operations carry one
        /// action string. The admin states match GetSchemas.
        /// </summary>
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Name="GetDBSchemaUsingConfiguration", Demand=true, LocalAdminStates=(Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.Registered | Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.DeferredRegistration))]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/GetDBSchemaUsingConfiguration", ReplyAction="http://tempuri.org/IDataStoreSdk/GetSchemasResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute(Options=Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedOptions.ReturnsResults)]
        ReturnRecord GetDBSchemaUsingConfiguration(Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.SchemaConfiguration schemaConfiguration, out string schema);
        
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute()]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute()]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/GetDBConnection", ReplyAction="http://tempuri.org/IDataStoreSdk/GetDBConnectionResponse")]
        ReturnRecord GetDBConnection(string dataStore, out string connectionString);
        
        /// <summary>
        /// The only data-store operation here taking a loggingId. The force flag is passed through
        /// as given.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/SetDBConnection", ReplyAction="http://tempuri.org/IDataStoreSdk/SetDBConnectionResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute()]
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute()]
        ReturnRecord SetDBConnection(string connectionString, string dataStore, bool force, System.Nullable<System.Guid> loggingId, out Obrotro.Fma.Sdk.Utilities.Service.ServiceStatus status, out System.Collections.Generic.Dictionary<string, string> errorData);
        
        /// <summary>
        /// Same status and dictionary outputs as SetDBConnection; extra data is requested with
        /// returnExtraDatabaseData.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/TestDBConnection", ReplyAction="http://tempuri.org/IDataStoreSdk/TestDBConnectionResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute()]
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute()]
        ReturnRecord TestDBConnection(string connectionString, string dataStore, bool returnExtraDatabaseData, out Obrotro.Fma.Sdk.Utilities.Service.ServiceStatus status, out System.Collections.Generic.Dictionary<string, string> extraData);
        
        /// <summary>
        /// Allows local admin use in five registration states, the widest set in this interface,
        /// including Unregistered and Probed.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDataStoreSdk/GetServiceAddedCapability", ReplyAction="http://tempuri.org/IDataStoreSdk/GetServiceAddedCapabilityResponse")]
        [Obrotro.Fma.Sdk.ServiceCore.Common.AdminOperationAttribute(Demand=true, LocalAdminStates=(Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.Registered | (Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.DeferredRegistration | (Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.PartialRegistration | (Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.Unregistered | Obrotro.Fma.Sdk.Utilities.Service.ServiceRegistrationStates.Probed)))))]
        [Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedAttribute(Options=Obrotro.Fma.Sdk.ServiceCore.Common.NotGeneratedOptions.ReturnsResults)]
        ReturnRecord GetServiceAddedCapability(out string[] capabilities);
    }
}
