/*
 * Builds a query schema by adding fields and then calling OrganizeFields. That call puts unique-id
 * fields first and builds the case-insensitive name index used by GetField.
 */
namespace Obrotro.Fma.Sdk.Filtering
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A query schema built field by field.</summary>
    public class SchemaObject : IQuerySchema
    {
        private readonly List<SchemaField> fields = new List<SchemaField>();
        /// <summary>
        /// Stays empty until OrganizeFields runs, and is replaced by each later call.
        /// </summary>
        private Dictionary<string, SchemaField> byName = new Dictionary<string, SchemaField>(StringComparer.OrdinalIgnoreCase);

        public Type ObjectType { get; set; }

        public string SqlFromClause { get; set; }

        public IEnumerable<SchemaField> Fields => this.fields;

        public void Add(SchemaField field)
        {
            this.fields.Add(field);
        }

        public void Add(IEnumerable<SchemaField> newFields)
        {
            this.fields.AddRange(newFields);
        }

        /// <summary>Indexes the fields by name, unique ids first; a name given twice is an error.</summary>
        public void OrganizeFields()
        {
            // OrderByDescending is a stable sort, so unique-id fields move to the front and every
            // field keeps its relative order.
            var organized = this.fields.OrderByDescending(f => f.IsUniqueId).ToList();
            this.fields.Clear();
            this.fields.AddRange(organized);
            // ToDictionary throws ArgumentException when two names differ only in case or not at
            // all.
            this.byName = this.fields.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        }

        public SchemaField GetField(string name)
        {
            // Falls back to a linear, case-insensitive search. This finds fields added after
            // OrganizeFields, or any field when it was never called.
            return this.byName.TryGetValue(name, out var field) ? field : this.fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
