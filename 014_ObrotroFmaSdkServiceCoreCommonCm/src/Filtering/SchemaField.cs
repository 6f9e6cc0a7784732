namespace Obrotro.Fma.Sdk.Filtering
{
    using System;

    /// <summary>
    /// A property of the objects a common get returns: its name and type, the SQL expression that selects it and
    /// the SQL type of its values.
    /// </summary>
    public class SchemaField
    {
        public SchemaField(string name, Type type, string sqlName, string sqlType)
        {
            this.Name = name;
            this.Type = type;
            this.SqlName = sqlName;
            this.SqlType = sqlType;
            this.IsFilterable = true;
            this.IsSortable = true;
        }

        public string Name { get; }

        public Type Type { get; }

        public string SqlName { get; set; }

        public string SqlType { get; }

        public bool IsUniqueId { get; set; }

        public bool IsFilterable { get; set; }

        public bool IsSortable { get; set; }

        /// <summary>A field that only filters (through SqlWhereClause) and is never selected.</summary>
        public bool IsPseudoField { get; set; }

        /// <summary>The condition that filters on this field, with the value as the parameter @Name; else SqlName = @Name.</summary>
        public string SqlWhereClause { get; set; }

        /// <summary>Turns the value read from the database into the property's value.</summary>
        public Func<object, object> FromDBValue { get; set; }
    }
}
