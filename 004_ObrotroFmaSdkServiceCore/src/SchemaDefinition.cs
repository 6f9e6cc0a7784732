/*
 * Plain data holder for ISchemaDefinition: a schema name paired with its Version.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

    public class SchemaDefinition : ISchemaDefinition
    {
        public string Name
        { get; set; }

        public Version Version
        { get; set; }
    }
}
