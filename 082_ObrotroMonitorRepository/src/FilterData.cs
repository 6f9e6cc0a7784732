/*
 * Parses a filter string of '@'-separated key:value segments into Field, FieldType, ComparisonType
 * and Value. The first three come from splitting each segment at its first colon, while Value is
 * found on its own and takes all text after '@value:', so a value may itself hold ':' or '@'.
 */
using System;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.Repository
{
    public class FilterData : IFilterData
    {
        public string Field { get; set; }
        public string FieldType { get; set; }
        public string ComparisonType { get; set; }
        public string Value { get; set; }

        public FilterData(string data)
        {
            // Null, empty or whitespace input leaves all four properties null.
            if(!string.IsNullOrWhiteSpace(data))
            {
                var filterComponents = data.Split('@');
                if(null != filterComponents)
                {
                    foreach(var filterProperty in filterComponents)
                    {
                        // Splitting into at most two parts keeps later colons in the value part;
                        // the empty segment before a leading '@' gives one part, matches no key
                        // and is passed over.
                        var pair = filterProperty.Split(new char[] { ':' }, 2);
                        if(null != pair)
                        {
                            #pragma warning disable S1066
                            // Key names match case-insensitively here; a segment such as "field"
                            // sets Field.
                            if(string.Equals("Field", pair[0], StringComparison.OrdinalIgnoreCase))
                            {
                                this.Field = pair[1];
                            }
                            else if(string.Equals("FieldType", pair[0], StringComparison.OrdinalIgnoreCase))
                            {
                                this.FieldType = pair[1];
                            }
                            else if(string.Equals("ComparisonType", pair[0], StringComparison.OrdinalIgnoreCase))
                            {
                                this.ComparisonType = pair[1];
                            }
                            #pragma warning restore S1066
                        }
                    }
                }
                
                //
                // Ex: @field:instanceId@fieldType:string@comparisonType:eq@value:12312312312312
                // Ex: @field:instanceId@fieldType:string@comparisonType:eq@value::
                //
                string searchValue = "@value:";
                // Only the first '@value:' counts, found case-insensitively, and everything after
                // it is taken, so the value segment belongs last; for '@value::' the Value is ':'.
                int index = data.IndexOf(searchValue, StringComparison.OrdinalIgnoreCase);

                if(-1 != index)
                {
                    this.Value = data.Substring(index + searchValue.Length);
                    // Trimming drops surrounding whitespace, so '@value: 42 ' gives '42'.
                    this.Value = this.Value.Trim();
                }
            }
        }
    }
}
