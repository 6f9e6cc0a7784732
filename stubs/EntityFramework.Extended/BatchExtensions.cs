// Stand-in for EntityFramework.Extended, which no package registry here serves: its batch Update, the one member
// that 082 calls. Update runs one UPDATE statement straight against the database for the rows that an EF6 query
// selects, setting the members that the expression assigns (values only, passed as parameters). It goes past the
// context's change tracker: entities already loaded keep their old values, as with the library.
namespace EntityFramework.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public static class BatchExtensions
    {
        public static int Update<TEntity>(this IQueryable<TEntity> source, Expression<Func<TEntity, TEntity>> updateExpression)
            where TEntity : class
        {
            // A DbQuery holds the ObjectQuery that EF6 turns into SQL.
            object internalQuery = typeof(DbQuery<TEntity>).GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(source);
            var query = (ObjectQuery<TEntity>)internalQuery.GetType().GetProperty("ObjectQuery").GetValue(internalQuery);
            string select = query.ToTraceString();

            // The query's own SQL names the table ("FROM [schema].[table] AS [Extent1]") and each property's column.
            string table = Regex.Match(select, @"FROM (\[[^\]]+\]\.\[[^\]]+\]) AS \[Extent1\]").Groups[1].Value;
            var columns = Regex.Matches(select, @"\[Extent1\]\.(\[[^\]]+\]) AS \[([^\]]+)\]").Cast<Match>()
                .GroupBy(m => m.Groups[2].Value).ToDictionary(g => g.Key, g => g.First().Groups[1].Value);
            var keys = query.Context.MetadataWorkspace.GetItem<EntityType>(typeof(TEntity).FullName, DataSpace.OSpace).KeyMembers.Select(k => k.Name);

            var connection = ((EntityConnection)query.Context.Connection).StoreConnection;
            using (var command = connection.CreateCommand())
            {
                var assignments = new List<string>();
                foreach (MemberAssignment binding in ((MemberInitExpression)updateExpression.Body).Bindings)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "p__update__" + assignments.Count;
                    parameter.Value = Expression.Lambda(binding.Expression).Compile().DynamicInvoke() ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                    assignments.Add("j0." + columns[binding.Member.Name] + " = @" + parameter.ParameterName);
                }

                foreach (ObjectParameter queryParameter in query.Parameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = queryParameter.Name;
                    parameter.Value = queryParameter.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }

                command.CommandText = "UPDATE j0 SET " + string.Join(", ", assignments) + " FROM " + table + " AS j0 INNER JOIN (" + select + ") AS j1 ON "
                    + string.Join(" AND ", keys.Select(k => "j0." + columns[k] + " = j1.[" + k + "]"));
                bool opened = connection.State != System.Data.ConnectionState.Open;
                if (opened)
                {
                    connection.Open();
                }

                try
                {
                    return command.ExecuteNonQuery();
                }
                finally
                {
                    if (opened)
                    {
                        connection.Close();
                    }
                }
            }
        }
    }
}
