using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// Extensions class for String manipulation
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Returns a value indicating whether the specified String
        /// object is <c>null</c>, empty or consists only of white-space characters.
        /// </summary>
        /// <param name="target">The String object to test.</param>
        /// <returns><c>true</c> if the target parameter is null, empty or white space; otherwise, <c>false</c>.</returns>
        public static bool IsNullOrWhiteSpace(string target)
        {
            // Only null returns true here. An empty string skips the loop and reaches the final
            // return, which is also true.
            if (target == null)
            {
                return true;
            }

            foreach (Char c in target)
            {
                if (!Char.IsWhiteSpace(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Helper method to hide the complexity of formatting according to some culture when we want to use the default for that culture.
        /// For more info about cultures: http://msdn.microsoft.com/en-us/library/vstudio/system.globalization.cultureinfo.aspx
        /// </summary>
        /// <param name="format">The format to use.</param>
        /// <param name="replacementObjects">An array of objects.</param>
        /// <returns>Returns a string of the culture invariant format.</returns>
        public static string FormatInvariant(string format, params object[] replacementObjects)
        {
            // This overload is using the culture used by invariant mode. 
            // It is appropriate for strings that will be put into a stream as 
            // common format.
            return string.Format(CultureInfo.InvariantCulture, format, replacementObjects);
        }

        /// <summary>
        /// NOTE: This method is copied right out of the .NET reference webpage:
        /// http://msdn.microsoft.com/en-us/library/dd782914(v=vs.100).aspx
        /// The only modification compared to that web reference is the introduction of the 'nullResult' string in case pieces is null.   This
        /// is NOT in the example from the web.
        /// </summary>
        /// <param name="separator">The separator to insert.</param>
        /// <param name="pieces">The pieces of the string to put together.</param>
        /// <param name="nullResult">The string to return if pieces is null (e.g. on a failure).</param>
        /// <returns>The joined string - using the supplied separator, or the nullResult if pieces is null.</returns>
        /// <exception cref="ArgumentNullException">Thrown is separator is NULL.</exception>
        public static string Join(string separator, IEnumerable<String> pieces, string nullResult)
        {
            // sanity checks
            if (separator == null)
            {
                // This check comes before the pieces check, so a null separator throws even when
                // pieces is null.
                throw new ArgumentNullException("separator");
            }

            if (pieces == null)
            {
                // A null sequence returns nullResult, while an empty sequence returns an empty
                // string.
                return nullResult;
            }

            // join
            StringBuilder result = new StringBuilder();
            // The flag puts separators only between items, so three items get two separators and
            // there is none at the end.
            bool isstart = true;

            foreach (string value in pieces)
            {
                if (!isstart)
                {
                    result.Append(separator);
                }

                // Null items become empty, so their separators stay. For example, ["a", null, "b"]
                // joined with "," gives "a,,b".
                result.Append((value == null) ? "" : value);

                isstart = false;
            }

            return result.ToString();
        }

        public static string Join(string separator, IEnumerable<String> pieces)
        {
            // A null pieces argument therefore returns null, not an empty string.
            return StringHelper.Join(separator, pieces, null);
        }

        public static string Join(string separator, IEnumerable<Object> pieces)
        {
            // A null pieces argument or a null element throws here rather than returning null. The
            // items are converted with the current culture's ToString.
            List<string> converted = pieces.Select(x => x.ToString()).ToList();
            return StringHelper.Join(separator, converted, null);
        }

        // Converts a string value to an enum
        // If the string is null or empty, or else cannot be converted, returns the defaultvalue
        /// <summary>Converts a string value to an enum, as the other overload, with a default of the enum's own type.</summary>
        public static int ConvertEnum<T>(this string value, T defaultValue) where T : struct
        {
            return value.ConvertEnum<T>(Convert.ToInt32(defaultValue, CultureInfo.InvariantCulture));
        }

        public static int ConvertEnum<T>(this string value, int defaultValue = 0)
        {
            // Null, empty and unparseable input all return defaultValue, even though the log
            // message on failure says 0.
            int newValue = defaultValue;

            try
            {
                if (String.IsNullOrEmpty(value))
                {
                    // if enum value is missing from Xml send default.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Converting enum: {0} to default of {1}.", typeof (T).ToString(), defaultValue.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Parsing ignores case and also accepts numeric strings. A number with no
                    // matching member is still returned unchanged.
                    newValue = Convert.ToInt32(Enum.Parse(typeof(T), value, true));
                }
            }
            catch (ArgumentException ex)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Unable to convert enum from Broker - resetting to default value of 0. Enum type: {0}, value: {1}, message: {2}.", typeof(T).ToString(), value, ex.Message);
            }

            return newValue;
        }
    }
}
