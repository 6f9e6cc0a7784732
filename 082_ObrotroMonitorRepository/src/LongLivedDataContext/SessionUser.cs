namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// A user of a long-lived session; IsMostRecent marks the last one.
    /// </summary>
    public class SessionUser
    {
        public long Id { get; set; }

        public bool IsMostRecent { get; set; }

        public virtual LongLivedUser User { get; set; }
    }
}
