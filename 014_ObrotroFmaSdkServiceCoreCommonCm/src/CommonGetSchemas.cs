/*
 * Builds query schemas for named operations by reflection. GetOperation finds a method of that
 * name on the runtime type, and GetAttribute requires the [CommonGetSchema] marker on it.
 * GetSchema then invokes the method with the schema name from the definition for the attribute's
 * data store. An optional CommonGetSdkSchemaFeature marker gates that call on the feature being
 * configured; if it is not, null is returned. Each schema method maps object properties to view
 * columns and SQL types, adding metadata fields when database features allow. QuerySchemaProvider
 * wraps a lookup delegate and a fixed delegated admin provider for filtering and reader
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Obrotro.Fma.Sdk.Dal.Probe;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>
    /// Defines methods for Query Schemas and properties used commonly for MAIN and Shared DB operations
    /// </summary>
    public abstract class CommonGetSchemas
    {
        /// <summary>
        /// Feature names that GetSchema compares with the text of an operation's SdkSchemaFeature;
        /// captured once when the object is constructed.
        /// </summary>
        private readonly ICollection<string> sdkSchemaFeatures;
        /// <summary>
        /// Keyed by the DataStore value of the operation's attribute; a data store with no entry
        /// makes the indexer in GetSchema throw KeyNotFoundException.
        /// </summary>
        private readonly IDictionary<string, ISchemaDefinition> schemaDefinitions;

        protected CommonGetSchemas()
        {
            var constants = TypeResolver<IConstants>.Instance;
            sdkSchemaFeatures = constants.SdkSchemaFeatures;
            schemaDefinitions = constants.SchemaDefinitions;
        }

        /// <summary>
        /// Determines the data store connection that will be required for execution of the provided operation
        /// </summary>
        public string GetDataStore(string operationName)
        {
            // An unknown method name or a missing [CommonGetSchema] marker throws
            // InvalidOperationException here, so a data store is returned only for valid schema
            // operations.
            var operation = GetOperation(operationName);
            var attribute = GetAttribute(operation);
            return attribute.DataStore;
        }

        /// <summary>
        /// Retrieves the query schema for the provided operation
        /// </summary>
        /// <param name="operationName">The operation to retrieve the schema for</param>
        /// <param name="delegatedAdminProvider">The IDelegatedAdminProvider to use for retrieval of the query schema</param>
        /// <returns>The requested query schema or null if the current datastore does not support the operation's schema</returns>
        public IQuerySchema GetSchema(string operationName, IDelegatedAdminProvider delegatedAdminProvider)
        {
            IQuerySchema querySchema = null;

            var operation = GetOperation(operationName);
            
            var querySchemaAttribute = GetAttribute(operation);

            // Null means the operation has no feature requirement, so its schema is always built.
            SdkSchemaFeature? schemaFeature = null;
            // With inherit set to false, only attributes declared on the found method count, so an
            // override such as one of GetService must repeat its markers or GetAttribute throws.
            var schemaFeatureAttribute = (CommonGetSdkSchemaFeatureAttribute[])operation.GetCustomAttributes(typeof(CommonGetSdkSchemaFeatureAttribute), false);
            if (schemaFeatureAttribute.Length > 0)
            {
                schemaFeature = schemaFeatureAttribute[0].SdkSchemaFeature;
            }
            // The enum's name text is compared, e.g. SdkSchemaFeature.Task becomes "Task", which
            // must be present in the configured collection.
            if (!schemaFeature.HasValue || (sdkSchemaFeatures.Contains(schemaFeature.ToString())))
            {
                string dataStore = querySchemaAttribute.DataStore;
                string schemaName = schemaDefinitions[dataStore].Name;
                // Invoking on this instance lets protected and overridden schema methods run on
                // the subclass; the method must take a schema name and a provider and return an
                // IQuerySchema, and exceptions it throws arrive wrapped in
                // TargetInvocationException.
                querySchema = (IQuerySchema)operation.Invoke(this, new object[] { schemaName, delegatedAdminProvider });
            }
            // Null here means the operation's feature is not enabled in the current configuration.
            return querySchema;
        }

        /// <summary>
        /// Common metadata fields used by the service and task schemas
        /// </summary>
        protected IEnumerable<SchemaField> SchemaFieldsForMetadata(string metadataTable, string metadataId, string objectId, string alias = "MD")
        {
            // Appending the alias lets both subqueries use alias-qualified columns, e.g. table
            // "X.TaskMetadataView" with alias "MD" becomes "X.TaskMetadataView MD" and id "ID"
            // becomes "MD.ID".
            metadataTable = metadataTable + " " + alias;
            metadataId = alias + "." + metadataId;

            return new[]
            {
                new SchemaField("MetadataMap", typeof (Dictionary<string,string>), "See below", "xml")
                {
                    // objectId names a column of the outer query, e.g. "TV.TaskID", which ties the
                    // subquery to each row; elements xsinil keeps null values as explicit
                    // elements.
                    SqlName = "(select Name as [I/@Key], Value as [I/text()] from " + metadataTable + " where "+metadataId+" = " + objectId + " for xml path(''),root('Root'),elements xsinil)",
                    IsFilterable = false,
                    FromDBValue = v => Converters.XmlList.XmlListToDictionary(v as string)
                },
                new SchemaField("Metadata", typeof (string), "null", "nvarchar(max)")
                {
                    SqlWhereClause = "exists (select 1 from " + metadataTable + " where "+metadataId+" = " + objectId + " and "+alias+".Name + ':' + "+alias+".Value = @Metadata)",
                    IsPseudoField = true,
                    IsSortable = false
                }
            };
        }

        private MethodInfo GetOperation(string operationName)
        {
            // Searching the runtime type finds schema methods declared or overridden in derived
            // classes, both static and instance, of any visibility; overloads sharing a name make
            // GetMethod throw AmbiguousMatchException.
            var method = GetType().GetMethod(operationName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (method == null) 
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "GetOperation failed for common get operation because the method {0} was not found in the CommonGetSchemas class", operationName));
            }
            return method;
        }

        private CommonGetSchemaAttribute GetAttribute(MethodInfo operation)
        {
            // Only the first marker is used, and inherited markers are ignored because inherit is
            // false.
            var attribute = (CommonGetSchemaAttribute[])operation.GetCustomAttributes(typeof(CommonGetSchemaAttribute), false);
            if (attribute.Length == 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "GetAttribute failed for common get operation because the [CommonGetSchema] attribute was not present on the {0} method", operation.Name));
            }
            return attribute[0];
        }

        /// <summary>
        /// Retrieves the configuration data schema
        /// </summary>
        [CommonGetSchema]
        [CommonGetSdkSchemaFeature(SdkSchemaFeature.ConfigurationData)]
        protected IQuerySchema GetServiceConfigurationData(string schemaName, IDelegatedAdminProvider delegatedAdminProvider)
        {
            // Builds only when the ConfigurationData feature is configured; Name serves as the
            // unique id and both columns use schema-qualified SQL types.
            var schema = new SchemaObject {
                ObjectType = typeof (ServiceConfigurationData),
                SqlFromClause = "" + schemaName + ".ServiceConfigurationDataView"
            };
            schema.Add(new[] {
                new SchemaField("Name", typeof(string), "Name", "" + schemaName + ".MetadataProperty") {IsUniqueId = true},
                new SchemaField("Value", typeof(string), "Value", "" + schemaName + ".MetadataValue")
            });

            // As in the other schema methods, OrganizeFields is the last step, after every
            // conditional Add.
            schema.OrganizeFields();
            return schema;
        }

        /// <summary>
        /// Retrieves the service schema
        /// </summary>
        [CommonGetSchema]
        protected virtual IQuerySchema GetService(string schemaName, IDelegatedAdminProvider delegatedAdminProvider)
        {
            // Being virtual, this method can be replaced by a derived class, whose override must
            // carry [CommonGetSchema] itself to pass GetAttribute.
            var schema = new SchemaObject {
                ObjectType = typeof(Service),
                SqlFromClause = "" + schemaName + ".ServiceView SV"
            };
            // Uid, ServiceHostId and SID are each marked as unique ids.
            schema.Add(new[] {
                new SchemaField("Uid", typeof(Int32), "SV.Uid", "" + schemaName + ".id32") {IsUniqueId = true},
                new SchemaField("ServiceHostId", typeof(Guid), "SV.ServiceHostId", "" + schemaName + ".HostId") {IsUniqueId = true},

                new SchemaField("DNSName", typeof(String), "SV.DNSName", "" + schemaName + ".DNSName"),
                new SchemaField("MachineName", typeof(String), "SV.MachineName", "" + schemaName + ".SAMName"),
                new SchemaField("CurrentState", typeof(Int32), "SV.CurrentState", "int"),
                new SchemaField("LastStartTime", typeof(DateTime), "SV.LastStartTime", "datetime"),
                new SchemaField("LastActivityTime", typeof(DateTime), "SV.LastActivityTime", "datetime"),

                new SchemaField("OSType", typeof(String), "SV.OSType", "" + schemaName + ".SoftwareInfo"),
                new SchemaField("OSVersion", typeof(String), "SV.OSVersion", "" + schemaName + ".SoftwareInfo"),
                new SchemaField("ServiceVersion", typeof(String), "SV.ServiceVersion", "" + schemaName + ".WindowsVersion"),

                new SchemaField("DatabaseUserName", typeof(String), "SV.DatabaseUserName", "" + schemaName + ".SAMName"),
                new SchemaField("SID", typeof(String), "SV.SID", "" + schemaName + ".Sid") {IsUniqueId = true}
            });
            if (SchemaInfo.Features.Contains(SchemaProvider.MerlinCloudGuid))
            {
                // Metadata rows are correlated by matching the view's Uid column to
                // SV.ServiceHostId.
                schema.Add(SchemaFieldsForMetadata(schemaName + ".ServiceMetadataView", "Uid", "SV.ServiceHostId", "MD"));
            }

            schema.OrganizeFields();
            return schema;
        }

        /// <summary>
        /// Retrieves the task schema
        /// </summary>
        [CommonGetSdkSchemaFeature(SdkSchemaFeature.Task)]
        [CommonGetSchema]
        protected IQuerySchema GetTask(string schemaName, IDelegatedAdminProvider delegatedAdminProvider)
        {
            // Built only when the Task feature is configured.
            var schema = new SchemaObject {
                    ObjectType = typeof(Task),
                    SqlFromClause = "" + schemaName + ".TaskView TV"
                };
            schema.Add(new[] {
                new SchemaField("TaskId", typeof(Guid), "TV.TaskID", "uniqueIdentifier") {IsUniqueId = true},
                new SchemaField("DateStarted", typeof(DateTime), "TV.DateStarted", "datetime"),
                new SchemaField("Host", typeof(String), "TV.Host", "" + schemaName + ".NetBiosName"),
                new SchemaField("Active", typeof(Boolean), "TV.Active", "" + schemaName + ".Bool"),
                new SchemaField("Type", typeof(Int32), "TV.Type", "int")
            });
            // With the split, tasks gain Implementation and metadata from TaskMetadataView keyed
            // on ID; otherwise metadata comes from WorkflowMetadataView keyed on ScopeID, and only
            // when the cloud feature is present. Both correlate on TV.TaskID, and with neither
            // condition no metadata fields are added.
            if (CommonCmdletsLogic.DatabaseHasTaskWorkflowActivitySplit())
            {
                schema.Add(new SchemaField("Implementation", typeof(String), "TV.Implementation", "" + schemaName + ".TableName"));
                schema.Add(SchemaFieldsForMetadata(schemaName + ".TaskMetadataView", "ID", "TV.TaskID", "MD"));
            }
            else if (SchemaInfo.Features.Contains(SchemaProvider.MerlinCloudGuid))
            {
                schema.Add(SchemaFieldsForMetadata(schemaName + ".WorkflowMetadataView", "ScopeID", "TV.TaskID", "MD"));
            }

            schema.OrganizeFields();
            return schema;
        }
    }

    /// <summary>
    /// Only one feature marker per method is allowed, which matches GetSchema reading just the
    /// first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    sealed class CommonGetSdkSchemaFeatureAttribute : Attribute
    {
        /// <summary>
        /// The private setter fixes the feature once the attribute is constructed.
        /// </summary>
        public SdkSchemaFeature SdkSchemaFeature { get; private set; }
        public CommonGetSdkSchemaFeatureAttribute(SdkSchemaFeature sdkSchemaFeature)
        {
            SdkSchemaFeature = sdkSchemaFeature;
        }
    }

    /// <summary>
    /// Resolves schemas per operation name for filtering and reader building, passing the same
    /// delegated admin provider to every delegate call.
    /// </summary>
    sealed class QuerySchemaProvider : IQuerySchemaProvider
    {
        /// <summary>
        /// May be null, in which case only schemas already in the dictionary can be returned.
        /// </summary>
        private readonly Func<string, IDelegatedAdminProvider, IQuerySchema> getQuerySchema;
        private readonly IDelegatedAdminProvider delegatedAdminProvider;
        private readonly IFmaLog log = Loggers.Cmdlet;
        /// <summary>
        /// Consulted before the delegate on every lookup.
        /// </summary>
        private readonly IDictionary<string, IQuerySchema> querySchemaByOperationName = new Dictionary<string, IQuerySchema>();

        public QuerySchemaProvider(Func<string, IDelegatedAdminProvider, IQuerySchema> schema, IDelegatedAdminProvider delegatedAdminProvider)
        {
            getQuerySchema = schema;
            this.delegatedAdminProvider = delegatedAdminProvider;
        }

        public IQuerySchema GetQuerySchema(string operationName)
        {
            IQuerySchema schema = null;
            // A stored null value falls through to the delegate, as does a missing key.
            if (querySchemaByOperationName.ContainsKey(operationName))
            {
                schema = querySchemaByOperationName[operationName];
            }

            if (schema == null && getQuerySchema != null)
            {
                schema = getQuerySchema(operationName, delegatedAdminProvider);
            }

            // A null result is logged as an error but still returned, so callers must handle null,
            // such as for a disabled feature.
            if (schema == null)
            {
                log.TraceErr("Failed to find filter schema for operation: {0}", operationName);
            }

            return schema;
        }

        public Func<DbDataReader, object> GetReader(string operationName, SchemaField[] fields)
        {
            // Each call repeats the full lookup, and whatever it yields, including null, is passed
            // on to GetReaderFor.
            return DataReader.GetReaderFor(GetQuerySchema(operationName), fields);
        }

        public Func<DbDataReader, object> GetGroupReader(string operationName, string propertyName)
        {
            throw new NotSupportedException();
        }
    }
}
