/*
 * Runs a paged, filtered query described by a query schema. GetCommon rejects grouping, unknown
 * operations and scope filtering. It then asks BuildQuery for a parameterized select and a
 * matching count. BuildWhere turns arguments into conditions and parameters, and SelectedFields
 * picks the columns. Both queries run through the transaction provider without a transaction, and
 * the schema provider's reader turns each row into an object.
 */
namespace Obrotro.Fma.Sdk.Filtering
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.Linq;
    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// The common get: one T-SQL query from an operation's query schema and the caller's arguments (each argument
    /// named after a field filters on it; "Property" picks the fields; "$" names are variables), run in the data
    /// store's database, its rows made into the schema's objects.
    /// </summary>
    public static class FilteringLogic
    {
        public static FilteringStatus GetCommon(IQuerySchemaProvider querySchemaProvider, IFenvavelTxProvider transactionProvider,
            string operationName, IDictionary<string, object> arguments, string groupByProperty, Guid[] gettableScopeIds,
            int skip, int maximumResultCount, bool returnTotalAvailableResultCount, ref int totalAvailableResultCount, ref object[] records)
        {
            IQuerySchema schema = querySchemaProvider.GetQuerySchema(operationName);
            if (schema == null || groupByProperty != null)
            {
                return FilteringStatus.RequestedEnumerationNotSupported;
            }

            // Null means no scope filtering. An empty array means the caller can see nothing, and
            // any scopes at all make the call throw.
            if (gettableScopeIds != null)
            {
                if (gettableScopeIds.Length == 0)
                {
                    return FilteringStatus.NoScopesAccessible;
                }

                throw new FilteringException(operationName + " has no scope to filter on");
            }

            CommonGetQuery query = BuildQuery(schema, arguments, skip, maximumResultCount);
            FilteringLog.Log.TraceMsg("FilteringLogic.GetCommon {0}: {1}", operationName, query.Sql);

            var reader = querySchemaProvider.GetReader(operationName, query.Fields);
            var found = new List<object>();
            // Copied into a local because a ref parameter cannot be captured by the lambda.
            int total = totalAvailableResultCount;
            transactionProvider.Execute("CommonGet " + operationName, FenvavelTxOptions.NoTransaction, tx =>
            {
                // Cleared so that, if the provider runs the delegate again, rows from an earlier
                // run are not kept.
                found.Clear();
                using (DbDataReader rows = tx.ExecuteQuery(Command(tx, query.Sql, query.Parameters), CommandBehavior.Default, true))
                {
                    while (rows.Read())
                    {
                        found.Add(reader(rows));
                    }
                }

                if (returnTotalAvailableResultCount)
                {
                    // The count uses the same where clause and parameters as the page, so it
                    // counts every match and not just the rows returned.
                    total = tx.ExecuteScalarInt(Command(tx, query.CountSql, query.Parameters), true);
                }
            });

            // Without a requested count, the total is only the number of rows in this page.
            totalAvailableResultCount = returnTotalAvailableResultCount ? total : found.Count;
            records = found.ToArray();
            return FilteringStatus.Success;
        }

        /// <summary>The query of a common get: its rows (from skip, at most maximumResultCount, in unique-id order) and their count.</summary>
        public static CommonGetQuery BuildQuery(IQuerySchema schema, IDictionary<string, object> arguments, int skip, int maximumResultCount)
        {
            string where = BuildWhere(schema, arguments, out var parameters);
            SchemaField[] fields = SelectedFields(schema, arguments);
            // Rows are ordered by the schema's unique-id field, so offset paging is stable between
            // calls. If there is none, the first selected field is used. No selectable fields and
            // no unique id would make fields[0] throw.
            SchemaField order = schema.Fields.FirstOrDefault(f => f.IsUniqueId) ?? fields[0];
            // For example, with fields Id and Name, no filters, skip 20 and at most 10, the query
            // is "select t.Id as [Id], t.Name as [Name] from ... order by t.Id offset 20 rows
            // fetch next 10 rows only", where t.Id and t.Name are the fields' SQL names.
            return new CommonGetQuery
            {
                Sql = string.Format(CultureInfo.InvariantCulture,
                    "select {0} from {1}{2} order by {3} offset {4} rows fetch next {5} rows only",
                    string.Join(", ", fields.Select(f => f.SqlName + " as [" + f.Name + "]")), schema.SqlFromClause, where, order.SqlName, skip, maximumResultCount),
                CountSql = "select count(*) from " + schema.SqlFromClause + where,
                Fields = fields,
                Parameters = parameters,
            };
        }

        private static SchemaField[] SelectedFields(IQuerySchema schema, IDictionary<string, object> arguments)
        {
            // Pseudo-fields can be filtered on but are never selected as columns.
            var selectable = schema.Fields.Where(f => !f.IsPseudoField);
            // "Property" counts only as a non-empty string[]. Any other value selects every field.
            // Names match ignoring case, come back in the order given, and an unknown name throws.
            if (arguments != null && arguments.TryGetValue("Property", out var value) && value is string[] names && names.Length > 0)
            {
                return names.Select(n => selectable.FirstOrDefault(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase))
                                         ?? throw new FilteringException("Unknown property " + n)).ToArray();
            }

            return selectable.ToArray();
        }

        private static string BuildWhere(IQuerySchema schema, IDictionary<string, object> arguments, out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            var conditions = new List<string>();
            foreach (var argument in arguments ?? new Dictionary<string, object>())
            {
                // The property list and "$" variables are not filters, so they add no condition.
                if (argument.Key == "Property" || argument.Key.StartsWith("$", StringComparison.Ordinal))
                {
                    continue;
                }

                SchemaField field = schema.GetField(argument.Key);
                // Unknown fields and fields that cannot be filtered on make the whole query fail
                // instead of being ignored.
                if (field == null || !field.IsFilterable)
                {
                    throw new FilteringException("Cannot filter on " + argument.Key);
                }

                // A null with no custom clause becomes "is null" and adds no parameter. With a
                // custom clause, the null is passed as a parameter and sent as DBNull.
                if (argument.Value == null && field.SqlWhereClause == null)
                {
                    conditions.Add(field.SqlName + " is null");
                    continue;
                }

                // The parameter is always named "@" plus the field name, so a custom
                // SqlWhereClause must refer to it by that name. For example, Name = "x" gives the
                // condition "t.Name = @Name".
                parameters["@" + field.Name] = argument.Value;
                conditions.Add(field.SqlWhereClause ?? field.SqlName + " = @" + field.Name);
            }

            // Conditions are joined with "and". With none, the string is empty, so it can be
            // pasted straight into both queries.
            return conditions.Count == 0 ? string.Empty : " where " + string.Join(" and ", conditions);
        }

        private static DbCommand Command(FenvavelTx tx, string query, IDictionary<string, object> parameters)
        {
            DbCommand command = tx.GetSqlCommand(query);
            foreach (var parameter in parameters)
            {
                DbParameter p = command.CreateParameter();
                p.ParameterName = parameter.Key;
                // Null values become DBNull, as ADO.NET parameters expect.
                p.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(p);
            }

            return command;
        }
    }

    /// <summary>The T-SQL of a common get, with the values of its parameters.</summary>
    public sealed class CommonGetQuery
    {
        public string Sql { get; set; }

        public string CountSql { get; set; }

        public SchemaField[] Fields { get; set; }

        public IDictionary<string, object> Parameters { get; set; }
    }
}
