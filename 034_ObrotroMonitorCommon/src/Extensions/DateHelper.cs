using System;
using System.Globalization;

namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// Extensions class for DateTime
    /// </summary>
    public static class DateHelper
    {
        /// <summary>
        /// Convert the date to string of JSON format
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string ToJsonString(this DateTime dateTime)
        {
            // The epoch string is parsed with the current culture, then shifted to local time, so
            // the result is milliseconds since the epoch measured in local time. The input is not
            // converted, so its Kind decides what this means.
            DateTime epoch = DateTime.Parse("1/1/1970");
            epoch = epoch.ToLocalTime();
            var baseDate = new TimeSpan(epoch.Ticks);
            DateTime sinceEpoch = dateTime.Subtract(baseDate);
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds. Integer division
            // truncates toward zero, so dates before the epoch round toward it.
            return "/Date(" + (sinceEpoch.Ticks / 10000) + ")/";
        }

        /// <summary>
        /// Convert the date to string of JSON format
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string ToJsonString(this DateTime? dateTime)
        {
            // A null date becomes the JSON literal null, with no quotes and no /Date() wrapper.
            return dateTime == null ? "null" : dateTime.Value.ToJsonString();
        }

        /// <summary>
        /// Convert the date to number of ticks of JSON style
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long ToJavaScriptTicks(this DateTime dateTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1);
            epoch = epoch.ToLocalTime();
            var baseDate = new TimeSpan(epoch.Ticks);
            DateTime sinceEpoch = dateTime.Subtract(baseDate);
            // Math.Floor rounds negative values down, so for dates before the epoch this can
            // differ by one from ToJsonString. For example, -1.5 ms gives -2 here and -1 there.
            return (long)Math.Floor(sinceEpoch.Ticks / 10000d);
        }

        /// <summary>
        /// Convert DateTime to string(compatible with ADO.NET)
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string EmptyOrValueAsString(this DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return string.Empty;
            }
            else
            {
                // The invariant culture keeps the text the same on every machine locale.
                return dateTime.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Convert TimeSpan to string(compatible with ADO.NET)
        /// </summary>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        public static string EmptyOrValueAsString(this TimeSpan? timeSpan)
        {
            if (!timeSpan.HasValue)
            {
                return string.Empty;
            }
            else
            {
                // The "c" format gives the constant [-][d.]hh:mm:ss[.fffffff] form, for example
                // "1.02:03:04".
                return timeSpan.Value.ToString("c", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Should value be updated
        /// </summary>
        /// <param name="dateTime1">DataTime1</param>
        /// <param name="dateTime2">DataTime2</param>
        /// <param name="precision">Precision range value</param>
        /// <returns>Whether the value should be updated</returns>
        public static bool ShouldValueBeUpdated(this DateTime? dateTime1, DateTime? dateTime2, TimeSpan precision)
        {
            // If either value is missing, this always returns true. Otherwise it returns true when
            // the absolute gap is at least precision, so a gap equal to precision counts as an
            // update.
            if (dateTime1.HasValue && dateTime2.HasValue)
            {
                return (dateTime1.HasValue && dateTime2.HasValue) ? dateTime1.Value.Subtract(dateTime2.Value).Duration() >= precision : false;
            }
            else
            {
                return true;
            }
        }

        public static double findDiffMS(DateTime? date1, DateTime? date2)
        {
            if (!date1.HasValue || !date2.HasValue)
            {
                return 0;
            }
            else
            {
                // The result is date2 minus date1, so it is negative when date2 is earlier. A
                // missing value returns 0, the same as equal dates.
                return ((TimeSpan)(date2 - date1)).TotalMilliseconds;
            }
            
        }
    }
}
