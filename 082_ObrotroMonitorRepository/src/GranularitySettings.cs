/*
 * Holds three flags that choose the minute, hour and day levels of granularity.
 */
namespace Obrotro.Monitor.Repository
{
    public class GranularitySettings
    {
        /// <summary>
        /// The constructor sets all three flags at once.
        /// </summary>
        public GranularitySettings(bool minLevel, bool hourLevel, bool dayLevel)
        {
            Minlevel = minLevel;
            HourLevel = hourLevel;
            DayLevel = dayLevel;
        }
        public bool Minlevel { get; set; }
        public bool HourLevel { get; set; }
        public bool DayLevel { get; set; }
    }
}
