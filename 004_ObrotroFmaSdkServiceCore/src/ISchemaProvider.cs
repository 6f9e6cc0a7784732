using System;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public interface ISchemaProvider : CommonCmdlets.ISchemaProvider
    {
        /// <summary>
        /// Gets the database feature guid.
        /// </summary>
        /// <param name="key">The parameter key in settings for this feature</param>
        /// <returns>The database feature guid.</returns>
        Guid GetDatabaseFeatureGuid(string key);
    }
}
