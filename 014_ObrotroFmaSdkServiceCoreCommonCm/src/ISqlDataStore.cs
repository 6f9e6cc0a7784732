/*
 * Extends ISqlSession with the same status, connection test, version listing and schema update
 * script members as ISqlContext, but without the delegated-admin provider or the transaction
 * provider lookup. Every member takes the target data store by name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using Obrotro.Fma.Sdk.ServiceCore;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	public interface ISqlDataStore : ISqlSession
	{
		ServiceStatus GetDalStatus(
			string dataStore,
			out Dictionary<string, string> errorData);
		ServiceStatus TestDalConnection(
			string connectionString,
			string dataStore,
			bool returnExtraDatabaseData,
			out Dictionary<string, string> extraData);
		/// <summary>
		/// The four include flags select which kinds of version appear: current, upgrades,
		/// downgrades and unreachable ones.
		/// </summary>
		Version[] GetPossibleDBVersions(
			bool includeCurrent,
			bool includeUpgrades,
			bool includeDowngrades,
			bool includeUnreachable,
			string dataStore);
		string GetSchemaUpdateScript(
			string serviceInstanceName,
			string databaseName,
			Version targetVersion,
			string dataStore,
			out bool needsExclusive,
			out bool canUndo);
	}
}
