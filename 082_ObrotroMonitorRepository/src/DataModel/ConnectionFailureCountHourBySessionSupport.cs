namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The failures of an hour's failure count for one session support.
    /// </summary>
    public class ConnectionFailureCountHourBySessionSupport
    {
        public long Id { get; set; }

        public int SessionSupportCodeId { get; set; }

        public int Value { get; set; }

        public virtual ConnectionFailureCountHour ConnectionFailureCountHour { get; set; }
    }
}
