namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The failure of a connection: its type and category.
    /// </summary>
    public class FailureLog
    {
        public long Id { get; set; }

        public int FailureType { get; set; }

        public int Category { get; set; }
    }
}
