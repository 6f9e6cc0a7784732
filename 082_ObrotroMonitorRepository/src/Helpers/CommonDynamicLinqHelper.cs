using System;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.Monitor.Common.Extensions;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Builds the operator and the value of one Dynamic LINQ predicate ("Field" + operator + value) from a search
    /// criterion, as the application instance search joins them.
    /// </summary>
    public static class CommonDynamicLinqHelper
    {
        /// <summary>
        /// The Dynamic LINQ operator of each comparison. A text comparison opens a method call that
        /// GetComparisonString closes.
        /// </summary>
        public static readonly Dictionary<FieldComparisonType, string> FieldComparisonMap = new Dictionary<FieldComparisonType, string>
        {
            { FieldComparisonType.IsNull, " == " },
            { FieldComparisonType.TextIs, " == " },
            { FieldComparisonType.TextStartsWith, ".StartsWith(" },
            { FieldComparisonType.TextContains, ".Contains(" },
            { FieldComparisonType.TextEndsWith, ".EndsWith(" },
            { FieldComparisonType.TimeGreaterThan, " > " },
            { FieldComparisonType.TimeLesserThan, " < " },
            { FieldComparisonType.TimeLesserThanOrEqualTo, " <= " },
            { FieldComparisonType.TimeGreaterThanOrEqualTo, " >= " },
            { FieldComparisonType.TimeEqualTo, " == " },
            { FieldComparisonType.NumberLessThan, " < " },
            { FieldComparisonType.NumberLessThanOrEqual, " <= " },
            { FieldComparisonType.NumberEqual, " == " },
            { FieldComparisonType.NumberGreaterThanOrEqual, " >= " },
            { FieldComparisonType.NumberGreaterThan, " > " },
            { FieldComparisonType.BooleanIs, " == " },
            { FieldComparisonType.EnumIs, " == " },
            { FieldComparisonType.EnumIsNot, " != " },
            { FieldComparisonType.GuidIs, " == " },
        };

        /// <summary>
        /// The criterion's value as a Dynamic LINQ literal of its field type: a quoted string, a DateTime(...) call, a
        /// number or a boolean; null for IsNull.
        /// </summary>
        public static string GetComparisonString(IFilterData filter)
        {
            var comparisonType = (FieldComparisonType)Enum.Parse(typeof(FieldComparisonType), filter.ComparisonType);
            switch (comparisonType)
            {
                case FieldComparisonType.IsNull:
                    return "null";
                case FieldComparisonType.TextStartsWith:
                case FieldComparisonType.TextContains:
                case FieldComparisonType.TextEndsWith:
                    return Quote(filter.Value) + ")";
            }

            switch ((filter.FieldType ?? string.Empty).TrimEnd('?').ToLowerInvariant())
            {
                case "datetime":
                    var date = DateTime.Parse(filter.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    return string.Format(CultureInfo.InvariantCulture, "DateTime({0}, {1}, {2}, {3}, {4}, {5})", date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
                case "bool":
                case "boolean":
                    return bool.Parse(filter.Value) ? "true" : "false";
                case "int16":
                case "int32":
                case "int64":
                case "int":
                    return long.Parse(filter.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                default:
                    return Quote(filter.Value);
            }
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
