using System;
using System.Globalization;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// Writes dates as minute-precision strings and reads them back, so that in-memory groupings can key on them.
    /// </summary>
    public static class DataTypeUtilities
    {
        public static string GetNonPrecisionDateTimeFormat()
        {
            return "yyyy-MM-dd HH:mm";
        }

        public static string ConvertToDateString(DateTime date)
        {
            return date.ToString(GetNonPrecisionDateTimeFormat(), CultureInfo.InvariantCulture);
        }

        public static DateTime ConvertToDateTime(string date)
        {
            return DateTime.ParseExact(date, GetNonPrecisionDateTimeFormat(), CultureInfo.InvariantCulture);
        }
    }
}
