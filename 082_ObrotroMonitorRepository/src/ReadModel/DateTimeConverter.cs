using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Date conversions of the trend groupings.
    /// </summary>
    public static class DateTimeConverter
    {
        /// <summary>
        /// The day of week of a UTC date in a time zone of the given offset; two keys of the same day are equal.
        /// </summary>
        public struct OffsetDayOfWeek
        {
            public OffsetDayOfWeek(DateTime date, TimeSpan offset)
            {
                DayOfWeek = date.Add(offset).DayOfWeek;
            }

            public DayOfWeek DayOfWeek { get; }
        }
    }
}
