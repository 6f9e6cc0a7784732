namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// This ENUM specifies a Filtering criteria which can be added to the URL. This particular time range displays data.
    /// This Enum works in combination with the 'lastX' string that's passed via the REST APi. This enum provides a conversion
    /// from the text to a value passed to the Gateway.
    /// </summary>
    public enum TimeRange
    {
        /// <summary>
        /// The enum's own values run from 0 to 9 by position. They are not the lastX numbers, so
        /// converting between them needs an explicit mapping.
        /// </summary>
        LastMinute,         // This maps to lastX value of 1
        Last5Minutes,       // This maps to lastX value of 5
        Last30Minutes,      // This maps to lastX value of 30
        LastHour,           // This maps to lastX value of 60
        Last12Hours,        // This maps to lastX value of 720
        Last24Hours,        // This maps to lastX value of 1440
        /// <summary>
        /// Negative lastX values stand for calendar periods, as opposed to minute counts.
        /// </summary>
        Today,              // This maps to lastX value of -1  
        Yesterday,          // This maps to lastX value of -2  
        LastWeek,           // This maps to lastX value of -3  
        LastMonth           // This maps to lastX value of -4      
    };
}
