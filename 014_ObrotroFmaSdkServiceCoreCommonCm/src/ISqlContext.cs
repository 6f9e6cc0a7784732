/*
 * Extends ISqlSession with a delegated-admin provider and per-data-store operations. These cover
 * transaction provider lookup and status and connection tests that return a ServiceStatus with
 * string dictionaries of detail. They also cover listing database versions filtered by four flags
 * and building a schema update script for a target version.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.ConfigurationLogging.Client;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	public interface ISqlContext : ISqlSession
	{
		IDelegatedAdminProvider DelegatedAdminProvider { get; }
		IFenvavelTxProvider GetTransactionProvider(string dataStore);
		ServiceStatus GetDalStatus(
			string dataStore,
			out Dictionary<string, string> errorData);
		ServiceStatus TestDalConnection(
			string connectionString,
			string dataStore,
			bool returnExtraDatabaseData,
			out Dictionary<string, string> extraData);
		Version[] GetPossibleDBVersions(
			bool includeCurrent,
			bool includeUpgrades,
			bool includeDowngrades,
			bool includeUnreachable,
			string dataStore);
		/// <summary>
		/// Besides the script, reports through out flags whether it needs exclusive access and
		/// whether it can be undone.
		/// </summary>
		string GetSchemaUpdateScript(
			string serviceInstanceName,
			string databaseName,
			Version targetVersion,
			string dataStore,
			out bool needsExclusive,
			out bool canUndo);
	}
}
