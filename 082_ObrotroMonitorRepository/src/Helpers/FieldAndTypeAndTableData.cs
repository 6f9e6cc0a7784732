using Obrotro.Monitor.Common.Extensions;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Structure to represent information about foreign key field and the associated global type.
    /// </summary>
    internal class FieldAndTypeAndTableData : IFieldAndTypeAndTableData
    {
        /// <summary>
        /// Name of the foreign key field; TypeName and TableName describe its target.
        /// </summary>
        public string FieldName { get; set; }
        public string TypeName { get; set; }
        public string TableName { get; set; }
    }
}
