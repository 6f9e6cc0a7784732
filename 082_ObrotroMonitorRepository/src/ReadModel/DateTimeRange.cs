using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The UTC offsets of the time zones that trends are rounded to.
    /// </summary>
    public static class DateTimeRange
    {
        /// <summary>
        /// The time zone's offset from UTC at the date; none (zero) without a time zone.
        /// </summary>
        public static TimeSpan GetUtcOffset(TimeZoneInfo timeZone, DateTime date)
        {
            return timeZone == null ? TimeSpan.Zero : timeZone.GetUtcOffset(date);
        }
    }
}
