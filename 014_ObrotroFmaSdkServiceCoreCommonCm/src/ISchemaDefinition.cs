/*
 * Describes a schema by a read-write name and a read-write System.Version, which orders by major,
 * minor, build and revision.
 */
using System;
using System.Resources;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using System.ServiceProcess;
using System.Data.SqlClient;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	public interface ISchemaDefinition
	{
		string Name { get; set; }
		Version Version { get; set; }
	}
}
