using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Keeps the limits of a query's period where one bucket more or less can still be added.
    /// </summary>
    public static class PaginationClamper
    {
        /// <summary>
        /// The date, moved to at least one granularity after DateTime.MinValue and at most one before
        /// DateTime.MaxValue.
        /// </summary>
        public static DateTime ClampFilterLimit(DateTime date, TimeSpan granularity)
        {
            var span = granularity.Duration();
            if (date < DateTime.MinValue.Add(span))
            {
                return DateTime.SpecifyKind(DateTime.MinValue.Add(span), date.Kind);
            }

            if (date > DateTime.MaxValue.Subtract(span))
            {
                return DateTime.SpecifyKind(DateTime.MaxValue.Subtract(span), date.Kind);
            }

            return date;
        }
    }
}
