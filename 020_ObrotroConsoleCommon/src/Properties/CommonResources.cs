/*
 * Reads the library's display texts from the embedded CommonResources resource. Each property
 * passes a resource name, and the time texts also pass a count, to Get. Get looks up the text in
 * the current UI culture and formats it with the current culture. The Minute/Minutes, Hour/Hours
 * and Day/Days pairs leave the choice of singular or plural to the caller.
 */
using System.Globalization;
using System.Resources;

namespace Obrotro.Console.Common.Properties
{
    /// <summary>The library's texts, from CommonResources.resx; the time texts are formats filled with a count.</summary>
    internal static class CommonResources
    {
        /// <summary>
        /// One manager for the type, created when the type is initialized and shared by every
        /// property.
        /// </summary>
        private static readonly ResourceManager Resources =
            new ResourceManager("Obrotro.Console.Common.Properties.CommonResources", typeof(CommonResources).Assembly);

        /// <summary>
        /// These texts also go through string.Format, with no arguments, so a brace placeholder in
        /// one of them would throw FormatException.
        /// </summary>
        public static string EmptyField => Get("EmptyField");

        public static string ListSeparator => Get("ListSeparator");

        public static string NotIcoFormat => Get("NotIcoFormat");

        public static string ExceptionHelper_Exception => Get("ExceptionHelper_Exception");

        public static string ExceptionHelper_InnerException => Get("ExceptionHelper_InnerException");

        /// <summary>
        /// The count fills the text's {0} placeholder, if it has one, formatted with the current
        /// culture.
        /// </summary>
        public static string BrokersResultsPane_TimeAgo_DenominationMinute(int count) => Get("BrokersResultsPane_TimeAgo_DenominationMinute", count);

        public static string BrokersResultsPane_TimeAgo_DenominationMinutes(int count) => Get("BrokersResultsPane_TimeAgo_DenominationMinutes", count);

        public static string BrokersResultsPane_TimeAgo_DenominationHour(int count) => Get("BrokersResultsPane_TimeAgo_DenominationHour", count);

        public static string BrokersResultsPane_TimeAgo_DenominationHours(int count) => Get("BrokersResultsPane_TimeAgo_DenominationHours", count);

        public static string BrokersResultsPane_TimeAgo_DenominationDay(int count) => Get("BrokersResultsPane_TimeAgo_DenominationDay", count);

        public static string BrokersResultsPane_TimeAgo_DenominationDays(int count) => Get("BrokersResultsPane_TimeAgo_DenominationDays", count);

        public static string BrokersResultsPane_Time_DenominationMinute(int count) => Get("BrokersResultsPane_Time_DenominationMinute", count);

        public static string BrokersResultsPane_Time_DenominationMinutes(int count) => Get("BrokersResultsPane_Time_DenominationMinutes", count);

        public static string BrokersResultsPane_Time_DenominationHour(int count) => Get("BrokersResultsPane_Time_DenominationHour", count);

        public static string BrokersResultsPane_Time_DenominationHours(int count) => Get("BrokersResultsPane_Time_DenominationHours", count);

        public static string BrokersResultsPane_Time_DenominationDay(int count) => Get("BrokersResultsPane_Time_DenominationDay", count);

        public static string BrokersResultsPane_Time_DenominationDays(int count) => Get("BrokersResultsPane_Time_DenominationDays", count);

        private static string Get(string name, params object[] args)
        {
            // GetString returns null for a name that is not in the resource, and string.Format
            // then throws ArgumentNullException.
            return string.Format(CultureInfo.CurrentCulture, Resources.GetString(name, CultureInfo.CurrentUICulture), args);
        }
    }
}
