namespace Obrotro.Fma.Sdk.Filtering
{
    using System;
    using System.Data.Common;

    /// <summary>The query schema of each common get operation, and the readers that build its objects.</summary>
    public interface IQuerySchemaProvider
    {
        IQuerySchema GetQuerySchema(string operationName);

        Func<DbDataReader, object> GetReader(string operationName, SchemaField[] fields);

        Func<DbDataReader, object> GetGroupReader(string operationName, string propertyName);
    }
}
