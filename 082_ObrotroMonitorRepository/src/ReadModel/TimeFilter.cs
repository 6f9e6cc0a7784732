namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The length, in days, of the period that a trend query is bucketed for.
    /// </summary>
    public class TimeFilter
    {
        public int Days { get; set; }
    }
}
