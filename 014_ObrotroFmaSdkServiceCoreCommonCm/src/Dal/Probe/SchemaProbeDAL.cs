/*
 * Probes a data store's database through the transaction provider its constructor builds.
 * GetSchemaInfo calls a stored procedure to read the current schema version. ProbeDatabase
 * compares that version with an expected one and turns any failure into a ServiceStatus plus error
 * text. The known versions come from a static package list shared by all instances and read under
 * a lock. Update discovery only logs the folder, and a request for an update script always throws.
 */
namespace Obrotro.Fma.Sdk.Dal.Probe
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;

    /// <summary>
    /// Probes a data store's database for its schema, over its own transaction provider. (Namespace of the Dal:
    /// built here until the Dal assembly holds the probe.)
    /// </summary>
    public class SchemaProbeDAL : ISchemaProbeDAL
    {
        /// <summary>The update packages found by DiscoverDbUpdates, per target service.</summary>
        private static readonly List<UpdatePackageDetails> UpdatePackages = new List<UpdatePackageDetails>();

        /// <summary>
        /// Callers may pass null, which is why each use goes through ?.
        /// </summary>
        private readonly IFmaLog log;

        public SchemaProbeDAL(DALConnection dalConnection, string storedProcedureNamePrefix, DalContext dalContext, IFmaLog log)
            : this(dalConnection, storedProcedureNamePrefix, dalContext, log, false)
        {
        }

        /// <summary>
        /// The encryption check runs only when it is asked for and a connection is given. It reads
        /// the Encrypt flag by parsing the connection string with SqlConnectionStringBuilder, which
        /// throws on a malformed string.
        /// </summary>
        public SchemaProbeDAL(DALConnection dalConnection, string storedProcedureNamePrefix, DalContext dalContext, IFmaLog log, bool shouldLogInsecureMessage)
        {
            this.log = log;
            this.TransactionProvider = FenvavelTxProviderFactory.Create(dalConnection, storedProcedureNamePrefix, dalContext, log);
            if (shouldLogInsecureMessage && dalConnection != null && !new SqlConnectionStringBuilder(dalConnection.ConnectionString).Encrypt)
            {
                log?.TraceMsg("The database connection is not encrypted");
            }
        }

        public IFenvavelTxProvider TransactionProvider { get; }

        public IEnumerable<Version> GetSchemaKnownVersions(bool reachableOnly)
        {
            // The list is static and shared by every instance, so it is read under its own lock.
            // The result is copied with ToList so callers can enumerate it after the lock is
            // released.
            lock (UpdatePackages)
            {
                return UpdatePackages.Select(p => p.ToVersion).Distinct().ToList();
            }
        }

        public void GetSchemaInfo(out ISchemaInfo schemaInfo, bool updateStaticFeatures)
        {
            Version version = null;
            this.TransactionProvider.Execute("TX$VersionGetCurrentDBSchemaVersion", transaction =>
            {
                using (var cmd = transaction.GetStoredProcedure("VersionGetCurrentDBSchemaVersion"))
                {
                    // The stored procedure returns the version as text through an output parameter
                    // of up to 1000 characters.
                    var versionParam = transaction.AddOutParam(cmd, "Version", DbType.AnsiString, 1000);
                    transaction.ExecuteRetInt(cmd);
                    // A value that is not a string, such as DBNull, gives a null version. Text
                    // that new Version cannot parse throws, and ProbeDatabase catches that.
                    version = versionParam.Value is string text ? new Version(text) : null;
                }
            });
            schemaInfo = new ProbedSchemaInfo(version);
        }

        /// <summary>
        /// Always throws, whatever the arguments.
        /// </summary>
        public string GetSchemaUpdateScript(string serviceInstanceName, string databaseName, Version targetVersion, out bool needsExclusive, out bool canUndo)
        {
            throw new InvalidOperationException($"No update package of {databaseName} leads to version {targetVersion}");
        }

        public ServiceStatus ProbeDatabase(Guid[] mandatoryFeatures, Guid[] optionalFeatures, Version schemaKnownVersion, bool updateStaticFeatures, out Dictionary<string, string> extraData, bool returnExtraDatabaseData)
        {
            // Created before anything else, so callers get a dictionary on every path, including
            // success.
            extraData = new Dictionary<string, string>();
            try
            {
                this.GetSchemaInfo(out var schemaInfo, updateStaticFeatures);
                // A null version means the procedure ran but reported no version.
                if (schemaInfo.Version == null)
                {
                    return ServiceStatus.ConnectionStringSucceededButSchemaUninitialized;
                }

                // For example, a database at 2.0 probed against 2.1 gives DbUpdateAvailable, and a
                // database at 2.2 gives DbDowngradeAvailable.
                return schemaInfo.Version == schemaKnownVersion ? ServiceStatus.DalOk
                    : schemaInfo.Version < schemaKnownVersion ? ServiceStatus.DbUpdateAvailable : ServiceStatus.DbDowngradeAvailable;
            }
            catch (Exception ex)
            {
                // Only SQL Server errors carry a number. Every exception, including a version
                // parse failure, records its message.
                if (ex is SqlException sqlException)
                {
                    extraData[DalExtraDataConstants.SqlErrorNumberKey] = sqlException.Number.ToString();
                }

                extraData[DalExtraDataConstants.SqlErrorTextKey] = ex.Message;
                // The provider classifies the exception. Any category not listed here becomes
                // DalNotInitialized.
                switch (this.TransactionProvider.GetExceptionCategory(ex))
                {
                    case DBErrorType.DatabaseNotFound: return ServiceStatus.DbNotFound;
                    case DBErrorType.PermissionDenied: return ServiceStatus.DBPermissionError;
                    case DBErrorType.ProcedureNotFound: return ServiceStatus.ConnectionStringSucceededButNotObrotroDatabase;
                    default: return ServiceStatus.DalNotInitialized;
                }
            }
        }

        public void DiscoverDbUpdates(string updateScriptsFolder, string targetService, string connectionName, bool shouldLogInsecureMessage)
        {
            // The update packages' format ships nowhere in the tree: a folder is looked at, and no package is known.
            this.log?.TraceMsg("Update packages of {0} ({1}): {2} {3}", targetService, connectionName ?? "Site", updateScriptsFolder,
                Directory.Exists(updateScriptsFolder) ? "present" : "absent");
        }

        /// <summary>
        /// Holds just the version that GetSchemaInfo read.
        /// </summary>
        private sealed class ProbedSchemaInfo : ISchemaInfo
        {
            public ProbedSchemaInfo(Version version)
            {
                this.Version = version;
            }

            public Version Version { get; }
        }
    }
}
