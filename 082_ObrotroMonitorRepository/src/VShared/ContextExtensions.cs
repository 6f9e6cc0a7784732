/*
 * Reads Entity Framework mapping details for an entity type: its table name from generated SQL and
 * its first key property from metadata. The DbContext overloads unwrap the underlying
 * ObjectContext.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obrotro.Monitor.Repository.VShared
{
    public static class ContextExtensions
    {
        public static string GetTableName<T>(this DbContext context) where T : class
        {
            return GetTableName<T>(((IObjectContextAdapter) context).ObjectContext);
        }

        public static string GetTableName<T>(this ObjectContext context) where T : class
        {
            // Takes the text between FROM and AS in a whole-set query. For FROM [dbo].[Machine] AS
            // [Extent1] this yields [dbo].[Machine] with the brackets kept, and it yields an empty
            // string when nothing matches.
            var sql = context.CreateObjectSet<T>().ToTraceString();
            var regex = new Regex("FROM (?<table>.*) AS");
            var match = regex.Match(sql);

            return match.Groups["table"].Value;
        }

        public static string GetKeyName<T>(this ObjectContext objectContext) where T : class
        {
            // Only the first key member is returned, so a composite key yields a single name.
            return objectContext.CreateObjectSet<T>().EntitySet.ElementType.KeyMembers.Select(k => k.Name).FirstOrDefault();
        }

        public static string GetKeyName<T>(this DbContext context) where T : class
        {
            return GetKeyName<T>(((IObjectContextAdapter)context).ObjectContext);
        }

    }
}
