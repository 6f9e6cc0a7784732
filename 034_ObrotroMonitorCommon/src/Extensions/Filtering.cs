namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// This Enum is used to specify the Operation that needs to be performed on the Field value, that is passed from the REST API.
    /// </summary>
    public enum FieldComparisonType
    {
        /// <summary>
        /// Values are implicit, starting at 0 in declaration order. Inserting or reordering members
        /// changes the numbers of every member after that point.
        /// </summary>
        IsNull,
        TextStartsWith,
        TextIs,
        TextContains,
        TextEndsWith,
        TimeRangeWithin,
        TimeRangeNotWithin,
        TimeGreaterThan,
        TimeLesserThan,
        TimeLesserThanOrEqualTo,
        TimeGreaterThanOrEqualTo,
        TimeEqualTo,
        NumberLessThan,
        NumberLessThanOrEqual,
        NumberEqual,
        NumberGreaterThanOrEqual,
        NumberGreaterThan,
        BooleanIs,
        EnumIs,
        EnumIsNot,
        StringListContains,
        StringListIs,
        StringListIsEmpty,
        StringListStartsWith,
        StringListEndsWith,
        EnumListIs,
        EnumListIsNotEmpty,
        EnumListIsEmpty,
        GuidIs
    };

    /// <summary>
    /// This interface contains the definition for the table, and the field/Column of the Table
    /// TypeName here refers to the Class implementing the IFilterData interface
    /// </summary>
    public interface IFieldAndTypeAndTableData
    {
        /// <summary>
        /// These three names together identify a column, its table and the implementing filter
        /// type.
        /// </summary>
        string FieldName { get; set; }

        string TableName { get; set; }

        string TypeName { get; set; }
    }

    /// <summary>
    /// This interface contains the definition of the Column to be used for filtering,
    /// the type of comparision and the values to be applied for comparision.
    /// </summary>
    public interface IFilterData
    {
        /// <summary>
        /// Each member is held as a string. ComparisonType would name a FieldComparisonType member,
        /// and Value holds the operand as text.
        /// </summary>
        string ComparisonType { get; set; }

        string Field { get; set; }

        string FieldType { get; set; }

        string Value { get; set; }
    }
}
