namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The failures of a minute's failure count for one session support.
    /// </summary>
    public class ConnectionFailureCountBySessionSupport
    {
        public long Id { get; set; }

        public int SessionSupportCodeId { get; set; }

        public int Value { get; set; }

        public virtual ConnectionFailureCount ConnectionFailureCount1 { get; set; }
    }
}
