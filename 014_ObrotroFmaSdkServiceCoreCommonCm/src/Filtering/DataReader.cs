namespace Obrotro.Fma.Sdk.Filtering
{
    using System;
    using System.Data.Common;

    /// <summary>Builds the objects of a query schema from the rows of a common get.</summary>
    public static class DataReader
    {
        /// <summary>A reader that makes one ObjectType per row, each field's column set on the property of its name.</summary>
        public static Func<DbDataReader, object> GetReaderFor(IQuerySchema schema, SchemaField[] fields)
        {
            return reader =>
            {
                object item = Activator.CreateInstance(schema.ObjectType);
                foreach (var field in fields)
                {
                    int ordinal = reader.GetOrdinal(field.Name);
                    object value = reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
                    if (field.FromDBValue != null)
                    {
                        value = field.FromDBValue(value);
                    }

                    var property = schema.ObjectType.GetProperty(field.Name);
                    if (property != null && value != null)
                    {
                        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        property.SetValue(item, type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
                    }
                }

                return item;
            };
        }
    }
}
