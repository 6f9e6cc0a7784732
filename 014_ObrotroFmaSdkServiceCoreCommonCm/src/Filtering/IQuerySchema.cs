namespace Obrotro.Fma.Sdk.Filtering
{
    using System;
    using System.Collections.Generic;

    /// <summary>What a common get operation returns and where it reads it from.</summary>
    public interface IQuerySchema
    {
        Type ObjectType { get; }

        string SqlFromClause { get; }

        IEnumerable<SchemaField> Fields { get; }

        /// <summary>The field of that name (case ignored), or null.</summary>
        SchemaField GetField(string name);
    }
}
