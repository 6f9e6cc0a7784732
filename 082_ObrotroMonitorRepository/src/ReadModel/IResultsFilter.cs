using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The period of a trend query, with the time zone that its buckets are rounded to (none: UTC), as the caller
    /// of the read side hands it in.
    /// </summary>
    public interface IResultsFilter
    {
        DateTime StartDate { get; }

        DateTime EndDate { get; }

        TimeZoneInfo RoundToTimeZone { get; }
    }
}
