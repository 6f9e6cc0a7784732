using System;
using System.Resources;
using Obrotro.Fma.Sdk.Service.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore.Persistence;
using Obrotro.Fma.Sdk.ServiceCore.Exceptions;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCore.ConfigurationData;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using Obrotro.Fma.XFmaServiceCommon;
using Obrotro.Fma.Tracing;
using System.ServiceProcess;
using System.Data.SqlClient;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	/// <summary>
	/// Names a schema and its version.
	/// </summary>
	public interface ISchemaDefinition
	{
		string Name { get; set; }
		Version Version { get; set; }
	}
}
