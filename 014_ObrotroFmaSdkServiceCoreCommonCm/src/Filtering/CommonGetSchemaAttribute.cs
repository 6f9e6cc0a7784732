namespace Obrotro.Fma.Sdk.Filtering
{
    using System;

    /// <summary>Marks the method that builds the query schema of the common get operation of the same name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class CommonGetSchemaAttribute : Attribute
    {
        public CommonGetSchemaAttribute()
            : this("Site")
        {
        }

        public CommonGetSchemaAttribute(string dataStore)
        {
            this.DataStore = dataStore;
        }

        /// <summary>The data store whose database the operation reads.</summary>
        public string DataStore { get; }
    }
}
