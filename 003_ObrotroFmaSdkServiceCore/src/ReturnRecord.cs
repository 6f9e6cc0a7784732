/*
 * Carries an operation result across a data contract as two strings: the enum's full type name and
 * the member name. Alongside them it holds message format items and a key–value detail map.
 * Factory methods build records from any enum code or from an exception, and Matches compares a
 * record with an enum value by name and type-name suffix. Equality and hashing use only the two
 * strings. ToString renders a readable dump.
 */
namespace Obrotro.Fma.Sdk.ServiceCore {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using Obrotro.Fma.Sdk.Utilities;

    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    public class ReturnRecord {
        /// <summary>
        /// Every factory starts here or from an initializer on it, so a record begins as Success
        /// with empty, non-null collections.
        /// </summary>
        private ReturnRecord() {
            this.FormatItems = new List<string>();
            this.OtherData   = new Dictionary<string, string>();
            this.ReturnValue = string.Empty;
            // Type.ToString gives the full name, for example
            // "Obrotro.Fma.Sdk.ServiceCore.ReturnCode".
            this.ReturnType  = ReturnCode.Success.GetType().ToString();
        }

        /// <summary>
        /// Returns the type of the enum.
        /// </summary>
        /// <value>
        /// The type of the return.
        /// </value>
        [DataMember]
        public string ReturnType { get; set; }

        [DataMember]
        public string ReturnValue { get; set; }

        [DataMember]
        public List<string> FormatItems { get; set; }

        [DataMember]
        public Dictionary<string, string> OtherData { get; set; }

        /// <summary>
        /// Because of the rule in Matches, a record whose value is "Success" under any enum type
        /// also counts as success.
        /// </summary>
        public bool IsSuccess => this.Matches(ReturnCode.Success);

        /// <summary>
        /// code.ToString gives the member name. An undefined value such as (ReturnCode)999 is
        /// stored as "999".
        /// </summary>
        public static ReturnRecord CreateRecord(Enum code, params string[] formatItems) {
            ReturnRecord record = new ReturnRecord {
                ReturnType  = code.GetType().ToString(),
                ReturnValue = code.ToString()
            };

            // Only an explicit null array lands here. That case keeps the constructor's empty
            // list, while an empty params call replaces it with another empty list.
            if (formatItems is not null) {
                record.FormatItems = formatItems.ToList();
            }

            return record;
        }

        /// <summary>
        /// The message goes into FormatItems and again under "Message", and "Reason" holds the
        /// short type name. The map is fresh, so the Add calls cannot hit duplicate keys.
        /// </summary>
        public static ReturnRecord CreateRecord(Exception fail, Enum code) {
            ReturnRecord record = ReturnRecord.CreateRecord(code);

            record.FormatItems.Add(fail.Message);

            // UnauthorizedAccessException and its subclasses leave out the full exception text and
            // stack trace.
            if (fail is not UnauthorizedAccessException) {
                record.OtherData.Add("Exception", fail.ToString());
            }

            record.OtherData.Add("Reason", fail.GetType().Name);
            record.OtherData.Add("Message", fail.Message);

            return record;
        }

        public static ReturnRecord CreateRecord(Exception fail) {
            return ReturnRecord.CreateRecord(fail, ReturnCode.ExceptionThrown);
        }

        /// <summary>
        /// otherData is stored by reference, not copied, so a null map stays null; ToString skips
        /// it.
        /// </summary>
        public static ReturnRecord CreateRecord(Enum code, Dictionary<string, string> otherData, params string[] formatItems) {
            ReturnRecord record = new ReturnRecord {
                ReturnType  = code.GetType().ToString(),
                ReturnValue = code.ToString(),
                OtherData   = otherData
            };

            if (formatItems is not null) {
                record.FormatItems = formatItems.ToList();
            }

            return record;
        }

        /// <summary>
        /// Both the member name and the type's simple name must agree, and the type check is a
        /// suffix test on the stored full name. For example, a ReturnCode.DatabaseError record does
        /// not match OtherEnum.DatabaseError.
        /// </summary>
        public bool Matches(Enum code) {
            // Example: ReturnCode gives ".ReturnCode", matching
            // "Obrotro.Fma.Sdk.ServiceCore.ReturnCode".
            string namespaceCheck = "." + code.GetType().Name;

            if (this.ReturnValue == code.ToString()) {
                // A stored "Success" matches whatever the enum type, so one enum's Success matches
                // another's.
                if (this.ReturnType.EndsWith(namespaceCheck, StringComparison.Ordinal) || (this.ReturnValue == ReturnCode.Success.ToString())) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only type and value are compared, so records that differ in FormatItems or OtherData are
        /// still equal.
        /// </summary>
        public override bool Equals(object obj) {
            ReturnRecord rr = obj as ReturnRecord;
            return rr is not null && rr.ReturnValue == this.ReturnValue && rr.ReturnType == this.ReturnType;
        }

        public override int GetHashCode() {
            return this.ReturnType.GetHashCode() ^ this.ReturnValue.GetHashCode();
        }

        /// <summary>
        /// Output starts with Type.Value. The detail map follows with sorted keys, then the format
        /// items in insertion order, each under a heading only when it is non-empty.
        /// </summary>
        public override string ToString() {
            StringBuilder buffer = new StringBuilder(this.ReturnType + "." + this.ReturnValue);

            if (this.OtherData is not null) {
                if (this.OtherData.Any()) {
                    buffer.Append(Environment.NewLine + Environment.NewLine + "OtherData" + Environment.NewLine + "=========" + Environment.NewLine + Environment.NewLine);
                }

                // Each entry is a tab-indented key with its value on the next line, indented
                // twice.
                this.OtherData.Keys.OrderBy((k) => k).ToList().ForEach(k => buffer.AppendFormat(CultureInfo.InvariantCulture, Environment.NewLine + "\t{0}" + Environment.NewLine + "\t\t{1}", k, this.OtherData[k]));
            }

            if (this.FormatItems is not null) {
                if (this.FormatItems.Any()) {
                    buffer.Append(Environment.NewLine + Environment.NewLine + "FormatItems" + Environment.NewLine + "===========" + Environment.NewLine + Environment.NewLine);
                }

                this.FormatItems.ForEach(k => buffer.AppendFormat(CultureInfo.InvariantCulture, Environment.NewLine + "{0}", k));
            }

            buffer.Append(Environment.NewLine);

            return buffer.ToString();
        }
    }
}
