using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Rounds dates to whole spans.
    /// </summary>
    public static class DateTimeRounding
    {
        /// <summary>
        /// The first multiple of the span at or after the date (14:20 rounded up to an hour is 15:00). A date within a
        /// span of DateTime.MaxValue has none and throws ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime RoundUp(DateTime date, TimeSpan span)
        {
            return new DateTime(checked((date.Ticks + span.Ticks - 1) / span.Ticks * span.Ticks), date.Kind);
        }
    }
}
