/*
 * Represents the "Site" data store, whose connection string is kept under the "ConnectionString"
 * registry value, and also owns one SecondaryDataStoreConnection for every other schema
 * definition. The secondaries share this instance's DAL wrapper, and the indexer finds any of
 * them, or the site itself, by a case-insensitive name. Enumeration yields the site first, then
 * the secondaries in the order the definitions were enumerated. Close cascades to every secondary
 * and resets its status, while LoadConnections and ClearConnections act on the secondaries only.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;

    public class SiteDataStoreConnection : DataStoreConnection, IEnumerable<DataStoreConnection>
    {
        public const string Name = "Site";

        private const string ConnectionStringKey = "ConnectionString";

        private readonly IRegistrySettings registry;

        public SiteDataStoreConnection(string serviceName, IDictionary<string, ISchemaDefinition> schemaDefinitions)
            : this(serviceName, schemaDefinitions, TypeResolver<IRegistry>.Instance, TypeResolver<IDalWrapper>.Instance)
        {
        }

        /// <summary>
        /// Its initializer runs before the constructor body, so the list exists when the site adds
        /// itself first.
        /// </summary>
        private readonly IList<DataStoreConnection> allConnections = new List<DataStoreConnection>();

        public SiteDataStoreConnection(string serviceName, IDictionary<string, ISchemaDefinition> schemaDefinitions, IRegistrySettings inRegistry, IDalWrapper inDal)
            : base(serviceName, SiteDataStoreConnection.Name, schemaDefinitions[SiteDataStoreConnection.Name].Name, inDal)
        {
            this.registry = inRegistry;
            this.allConnections.Add(this);

            this.Connections = new Dictionary<string, SecondaryDataStoreConnection>(StringComparer.OrdinalIgnoreCase);
            foreach (var schemaDefinition in schemaDefinitions)
            {
                if (!schemaDefinition.Key.Equals(Name, StringComparison.OrdinalIgnoreCase))
                {
                    var dataStore = schemaDefinition.Key;
                    var secondaryConnection = new SecondaryDataStoreConnection(dataStore, schemaDefinitions[dataStore].Name, this.Dal);
                    // Keys differing only in case land on one Connections entry, the later
                    // winning, while allConnections keeps both.
                    this.Connections[dataStore] = secondaryConnection;
                    this.allConnections.Add(secondaryConnection);
                }
            }
        }

        public IDictionary<string, SecondaryDataStoreConnection> Connections { get; private set; }

        public DataStoreConnection this[string dataStore]
        {
            get
            {
                if (dataStore.Equals(Name, StringComparison.OrdinalIgnoreCase))
                {
                    return this;
                }

                // An unknown name throws KeyNotFoundException, and a null name fails on the Equals
                // call above.
                return this.Connections[dataStore];
            }
        }
        
        public override bool Load()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.SiteDataStoreConnection.Load"))
            {
                // A missing registry value reads as an empty string, so Load always returns true.
                this.ConnectionString = this.registry.GetString(ConnectionStringKey, string.Empty);
                if (string.IsNullOrEmpty(this.ConnectionString))
                {
                    this.Status = ServiceStatus.Unconfigured;
                    this.ErrorData = null;
                }

                this.Notify();
                this.Log.TraceMsg("Loaded connection string for {0} data store", Name);

                return true;
            }
        }

        public override bool Save()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.SiteDataStoreConnection.Save"))
            {
                this.Log.TraceMsg("Writing connection string to registry");

                // Null is stored as an empty string.
                this.registry.SetString(ConnectionStringKey, this.ConnectionString ?? string.Empty);
                this.Notify();
                this.Log.TraceMsg("Saved connection string for {0} data store", Name);

                return true;
            }
        }
        
        public override void Close()
        {
            // The site's own Status and ErrorData are kept; each secondary's are reset to Unknown
            // and null.
            base.Close();
            foreach (var secondaryConnection in this.Connections.Values)
            {
                secondaryConnection.Close();
                secondaryConnection.Status = ServiceStatus.Unknown;
                secondaryConnection.ErrorData = null;
            }
        }

        public IEnumerator<DataStoreConnection> GetEnumerator()
        {
            return this.allConnections.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Return values are ignored, so a secondary's failure shows only in its Status and
        /// ErrorData; the site itself is not loaded.
        /// </summary>
        public void LoadConnections()
        {
            foreach (var connection in this.Connections.Values)
            {
                connection.Load();
            }
        }

        public void ClearConnections()
        {
            foreach (var connection in this.Connections.Values)
            {
                // Each Clear raises that secondary's ConnectionChanged if its string was
                // non-empty.
                connection.Clear();
            }
        }
    }
}
