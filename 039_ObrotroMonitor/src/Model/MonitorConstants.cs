namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// The time spans, in the units their names give, that the trend queries bucket and range by.
    /// </summary>
    public static class MonitorConstants
    {
        public const int OneMinute = 1;

        public const int IntervalZeroMinutes = 0;

        public const int IntervalZeroSeconds = 0;

        public const int MinutesInOneHour = 60;

        public const int MinutesInOneDay = 1440;

        public const int MINUTES_IN_A_DAY = MinutesInOneDay;

        public const int SecondsInAnHour = 3600;

        public const int Hours2 = 2;

        public const int Hours96 = 96;
    }
}
