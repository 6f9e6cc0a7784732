namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The granularities of the summary rows and trend buckets, in minutes (the Granularity column; V2's TrendHelper
    /// returns 1, 60 and 1440 for minute, hour and day).
    /// </summary>
    public static class Granularity
    {
        public const int GRANULARITY_MINUTE = 1;

        public const int GRANULARITY_FIVE_MINUTES = 5;

        public const int GRANULARITY_TEN_MINUTES = 10;

        public const int GRANULARITY_TWENTY_MINUTES = 20;

        public const int GRANULARITY_HOUR = 60;

        public const int GRANULARITY_TWO_HOURS = 120;

        public const int GRANULARITY_DAY = 1440;
    }

    /// <summary>The interval lengths, in minutes, that the summary queries are aligned to.</summary>
    public static class GranularityType
    {
        public const int Activity = Granularity.GRANULARITY_MINUTE;

        public const int Day = Granularity.GRANULARITY_DAY;
    }

    /// <summary>The granularities that the summary tables hold.</summary>
    public static class SummaryDatabaseGranularity
    {
        public const int Hourly = Granularity.GRANULARITY_HOUR;

        public const int Daily = Granularity.GRANULARITY_DAY;
    }

    public static class TimeGranularity
    {
        public const int OneDay = Granularity.GRANULARITY_DAY;
    }

    public enum ActivitySummaryGranularity
    {
        Day = Granularity.GRANULARITY_DAY,
    }

    public enum ApplicationInstanceSummaryGranularity
    {
        Minute = Granularity.GRANULARITY_MINUTE,
        Hour = Granularity.GRANULARITY_HOUR,
        Daily = Granularity.GRANULARITY_DAY,
    }

    public enum FailureLogSummaryGranularity
    {
        Minute = Granularity.GRANULARITY_MINUTE,
        Hour = Granularity.GRANULARITY_HOUR,
        Daily = Granularity.GRANULARITY_DAY,
    }

    public enum LoadIndexSummaryGranularity
    {
        Minute = Granularity.GRANULARITY_MINUTE,
        Hour = Granularity.GRANULARITY_HOUR,
        Daily = Granularity.GRANULARITY_DAY,
    }

    public enum SessionActivitySummaryGranularity
    {
        Minute = Granularity.GRANULARITY_MINUTE,
        Hour = Granularity.GRANULARITY_HOUR,
        Daily = Granularity.GRANULARITY_DAY,
    }

    public enum ResourceUtilizationSummaryGranularity
    {
        Minute = Granularity.GRANULARITY_MINUTE,
        Hour = Granularity.GRANULARITY_HOUR,
        Daily = Granularity.GRANULARITY_DAY,
        Day = Granularity.GRANULARITY_DAY,
        Week = 7 * Granularity.GRANULARITY_DAY,
    }

    public enum EDatastoreGranularity
    {
        Daily = Granularity.GRANULARITY_DAY,
    }

    public enum TrendItemGranularity
    {
        Hourly = Granularity.GRANULARITY_HOUR,
        Daily = Granularity.GRANULARITY_DAY,
    }

    public enum TrendSummaryIntervalEnum
    {
        TwentyFourHour = Granularity.GRANULARITY_DAY,
    }

    public enum ChartsGranularity
    {
        Granularity5Min = Granularity.GRANULARITY_FIVE_MINUTES,
    }

    /// <summary>The process utilization sources by granularity: the raw rows, the minute and the hour summaries.</summary>
    public enum GranularityMinutes
    {
        RAW_DATA,
        MINUTE,
        HOUR,
    }

    /// <summary>The hour to query for a whole day (-1, as the trend queries take it).</summary>
    public enum ETrendDetails
    {
        AllDay = -1,
    }

    /// <summary>No failure code chosen (-1, as V1's failure trend takes it).</summary>
    public enum ExcludeValue
    {
        NotSet = -1,
    }
}
