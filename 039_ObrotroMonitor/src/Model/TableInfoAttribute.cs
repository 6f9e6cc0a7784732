using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class represents the Table Info Attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableInfoAttribute : Attribute
    {
        /// <summary>
        /// Database table name used for the class it decorates.
        /// </summary>
        public string Name { get; set; }
    }
}
