namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A user of a session.
    /// </summary>
    public class User
    {
        public long Id { get; set; }

        public string UserName { get; set; }

        public string UserDomain { get; set; }

        public string UserSid { get; set; }
    }
}
