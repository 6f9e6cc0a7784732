/*
 * Describes probing a database's schema: which versions the known update packages lead to, the
 * current schema version, update scripts, and an overall status. It also covers discovering update
 * packages in a folder. SchemaProbeDAL implements it over a transaction provider.
 */
namespace Obrotro.Fma.Sdk.Dal.Probe
{
    using System;
    using System.Collections.Generic;
    using Obrotro.Fma.Sdk.Utilities.Service;

    /// <summary>Probes a data store's database: its schema version and state, and the updates known for it.</summary>
    public interface ISchemaProbeDAL
    {
        IEnumerable<Version> GetSchemaKnownVersions(bool reachableOnly);

        void GetSchemaInfo(out ISchemaInfo schemaInfo, bool updateStaticFeatures);

        string GetSchemaUpdateScript(string serviceInstanceName, string databaseName, Version targetVersion, out bool needsExclusive, out bool canUndo);

        /// <summary>
        /// Reports the outcome as a ServiceStatus. Error details come back through extraData, which
        /// the implementation always creates.
        /// </summary>
        ServiceStatus ProbeDatabase(Guid[] mandatoryFeatures, Guid[] optionalFeatures, Version schemaKnownVersion, bool updateStaticFeatures, out Dictionary<string, string> extraData, bool returnExtraDatabaseData);

        void DiscoverDbUpdates(string updateScriptsFolder, string targetService, string connectionName, bool shouldLogInsecureMessage);
    }
}
