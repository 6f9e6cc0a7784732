using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.Fma.Sdk.ConfigurationLogging.Types;
using Obrotro.Fma.Sdk.DelegatedAdmin.Types;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.ServiceCore.ConfigurationData;
using Obrotro.Fma.Sdk.ServiceCore.Exceptions;
using Obrotro.Fma.Sdk.ServiceCore.Service;
using Obrotro.Fma.Sdk.Specifications;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Persistence;
using Obrotro.Fma.Sdk.Utilities.Service;
using Obrotro.Fma.SqlAbstractions.SqlCommandParameters;
using FileHash = Obrotro.Fma.SqlAbstractions.SqlCommandParameters.FileHash;
using FileHashStorageType = Obrotro.Fma.SqlAbstractions.SqlCommandParameters.FileHashStorageType;
using IToken = Obrotro.Fma.Sdk.Dal.IToken;
using ReturnColumn = Obrotro.Fma.SqlAbstractions.SqlCommandParameters.ReturnColumn;
using ReturnCode = Obrotro.Fma.Sdk.Dal.ReturnCode;
using ReturnRecord = Obrotro.Fma.Sdk.ServiceCore.ReturnRecord;
using ReturnTableMemberChecksum = Obrotro.Fma.SqlAbstractions.SqlCommandParameters.ReturnTableMemberChecksum;
using SpecificationConsts = Obrotro.Fma.Sdk.Specifications.Consts;
using SpecificationCriterion = Obrotro.Fma.Sdk.Specifications.Criterion;
using SpecificationFilterParameter = Obrotro.Fma.Sdk.Specifications.FilterParameter;
using SpecificationOperator = Obrotro.Fma.Sdk.Specifications.Operators.BooleanOperator;
using SpecificationParameter = Obrotro.Fma.Sdk.Specifications.Parameter;
using SpecificationScriptParameter = Obrotro.Fma.Sdk.Specifications.ScriptParameter;
using VersionHelper = Obrotro.Fma.Sdk.DelegatedAdmin.Types.VersionHelper;
using Obrotro.Fma.Enum;
using Obrotro.Fma.XFmaServiceCommon;
using XFmaServiceCore = Obrotro.Fma.XFmaServiceCommon.FmaServiceCore;
using Obrotro.Fma.SchemaProbeDal;
using Obrotro.Fma.SqlScriptBuilder;
using Obrotro.Fma.Tracing;
using Obrotro.Fma.Sdk.Service.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	/// <summary>
	/// Produces database schema scripts for a service.
	/// </summary>
	public interface ISchemaProvider
	{
		/// <summary>
		/// The script comes back in the out parameter schema. scriptType, databaseRight and the
		/// local and Azure flags choose which variant is built for databaseName and dataStore.
		/// </summary>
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
		/// <summary>
		/// Takes the feature as a string. The SdkSchemaFeature names are the expected values.
		/// </summary>
		bool SdkSchemaFeaturePresent(string sdkSchemaFeature);
	}
}
