/*
 * Declares retrieval of a schema as an out string, selected by database, service group, script
 * type, data store, security id and database right, with flags for local and Azure databases. Also
 * declares a yes-or-no check for a named SDK schema feature.
 */
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using ReturnRecord = Obrotro.Fma.Sdk.ServiceCore.ReturnRecord;
using Obrotro.Fma.Sdk.ServiceCore;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	public interface ISchemaProvider
	{
		ReturnRecord GetSchemas(
			string databaseName,
			string serviceGroupName,
			string scriptType,
			bool localDatabase,
			string sid,
			string dataStore,
			string databaseRight,
			bool azureDatabase,
			out string schema);
		bool SdkSchemaFeaturePresent(string sdkSchemaFeature);
	}
}
