namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// A user of the long-lived data, searchable by its SID as a number.
    /// </summary>
    public class LongLivedUser
    {
        public long Id { get; set; }

        public long SearchableSid { get; set; }
    }
}
