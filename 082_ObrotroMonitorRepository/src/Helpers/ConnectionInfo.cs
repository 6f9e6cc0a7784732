namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The user and connection state of a session, cached by session key for the session metrics sent to the event
    /// hub.
    /// </summary>
    public class ConnectionInfo
    {
        public string UserSid { get; set; }

        public string UserName { get; set; }

        public int ConnectionState { get; set; }
    }
}
