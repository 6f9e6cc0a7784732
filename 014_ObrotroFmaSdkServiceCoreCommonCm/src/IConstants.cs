using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
   /// <summary>
   /// Constants for a service.
   /// </summary>
   public interface IConstants
   {
      /// <summary>
      /// Gets the service type.
      /// </summary>
      /// <value>The type of the service.</value>
      string ServiceType { get; }

      /// <summary>
      /// Gets the name of the service instance.
      /// </summary>
      /// <value>The service instance name.</value>
      string ServiceInstanceName { get; }

      /// <summary>
      /// Gets the name of the service in the registry.
      /// </summary>
      /// <value>The name of the service registry.</value>
      string ServiceRegistryName { get; }

      /// <summary>
      /// Gets the display name of the service.
      /// </summary>
      /// <value>The display name of the service.</value>
      string ServiceDisplayName { get; }

      /// <summary>
      /// Gets the available endpoints
      /// </summary>
      /// <value>The service endpoints.</value>
      IDictionary<Type, string> WcfEndpoints { get; }

      /// <summary>
      /// Gets the name of the site schema.
      /// </summary>
      /// <value>The name of the site schema.</value>
      /// <remarks>For when a service allows the same administrator database to store multiple schemas.</remarks>
      string SiteSchemaName { get; }

      /// <summary>
      /// Gets list of schema features, which database component use for each apply to the database.
      /// </summary>
      /// <value>The sdk schema identifier.</value>
      ICollection<string> SdkSchemaFeatures { get; }

      /// <summary>
      /// Gets the schema definitions.
      /// </summary>
      /// <value>The schema definitions.</value>
      IDictionary<string, ISchemaDefinition> SchemaDefinitions { get; }
   }
}
