using System;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Uses the current culture's short date and long time patterns, joined by " : ".
        /// </summary>
        public static string AsString(this DateTime dateTime)
        {
            return dateTime.ToShortDateString() + " : " + dateTime.ToLongTimeString();
        }

        /// <summary>
        /// Strip the time-of-day component (returning 00:00:00.0000) while preserving the date and kind of an existing
        /// <see cref="System.DateTime"/>
        /// </summary>
        /// <param name="input">
        /// The <see cref="System.DateTime"/> input date/time value.
        /// </param>
        /// <returns>
        /// The <see cref="System.DateTime"/> output date/time value.
        /// </returns>
        public static DateTime StartOfDay(this DateTime input)
        {
            // Kind is kept, so a UTC value stays UTC at midnight.
            return new DateTime(input.Year, input.Month, input.Day, 0, 0, 0, input.Kind);
        }

        /// <summary>
        /// Displays the datetime as 'x minutes/Hours/days/date ago'
        /// </summary>
        /// <param name="time">Time to display</param>
        /// <returns>String of that datetime</returns>
        public static string HowLongAgoAsString(this DateTime time)
        {
            return ToStringTimeFromInternal(time, true);
        }

        /// <summary>
        /// Displays the datetime as 'x minutes/Hours/days/date'
        /// </summary>
        /// <param name="time">Time to display</param>
        /// <returns>String of that datetime</returns>
        public static string ElapsedTimeSinceAsString(this DateTime time)
        {
            return ToStringTimeFromInternal(time, false);
        }

        /// <summary>
        /// Displays the datetime as either 'x minutes/hours/days/date ago' or 'x minutes/hours/days/date'
        /// depending on the value of ago
        /// </summary>
        /// <param name="time">Time to display</param>
        /// <param name="ago">Whether or not to add the word 'ago' after the string</param> 
        /// <returns>String of that datetime</returns>
        private static string ToStringTimeFromInternal(DateTime time, bool ago)
        {
            // Make this method safe for any future time, as it is possible data may
            // have been jumbled and this shouldn't blow up even in such a scenario
            TimeSpan lastTimeSpan;
            // A future time counts as zero elapsed, so it uses the plural minutes form with 0
            // rather than a negative span.
            if (time > DateTime.Now)
            {
                lastTimeSpan = new TimeSpan(0, 0, 0);
            }
            else
            {
                // Compared against local now, so a UTC input is off by the local UTC offset.
                lastTimeSpan = DateTime.Now - time;
            }

            // Only the largest unit is shown, truncated. Example: 1 day 23 hours reads as one day,
            // and 59 minutes 59 seconds as 59 minutes.
            if (lastTimeSpan.Days < 1)
            {
                if (lastTimeSpan.Hours < 1)
                {
                    // The singular resource is used only for exactly 1. Both 0 and 2 to 59 use the
                    // plural.
                    if (lastTimeSpan.Minutes == 1)
                    {
                        return ago
                                   ? CommonResources.BrokersResultsPane_TimeAgo_DenominationMinute(
                                       lastTimeSpan.Minutes)
                                   : CommonResources.BrokersResultsPane_Time_DenominationMinute(
                                       lastTimeSpan.Minutes);
                    }
                    return ago
                               ? CommonResources.BrokersResultsPane_TimeAgo_DenominationMinutes(lastTimeSpan.Minutes)
                               : CommonResources.BrokersResultsPane_Time_DenominationMinutes(lastTimeSpan.Minutes);
                }
                if (lastTimeSpan.Hours == 1)
                {
                    return ago
                               ? CommonResources.BrokersResultsPane_TimeAgo_DenominationHour(lastTimeSpan.Hours)
                               : CommonResources.BrokersResultsPane_Time_DenominationHour(lastTimeSpan.Hours);
                }
                return ago
                           ? CommonResources.BrokersResultsPane_TimeAgo_DenominationHours(lastTimeSpan.Hours)
                           : CommonResources.BrokersResultsPane_Time_DenominationHours(lastTimeSpan.Hours);
            }
            // From seven days on, the plain short date is returned, with no "ago" even when ago is
            // true.
            if (lastTimeSpan.Days < 7)
            {
                if (lastTimeSpan.Days == 1)
                {
                    return ago
                               ? CommonResources.BrokersResultsPane_TimeAgo_DenominationDay(lastTimeSpan.Days)
                               : CommonResources.BrokersResultsPane_Time_DenominationDay(lastTimeSpan.Days);
                }
                return ago
                           ? CommonResources.BrokersResultsPane_TimeAgo_DenominationDays(lastTimeSpan.Days)
                           : CommonResources.BrokersResultsPane_Time_DenominationDays(lastTimeSpan.Days);
            }

            return time.ToShortDateString();
        }
    }
}
