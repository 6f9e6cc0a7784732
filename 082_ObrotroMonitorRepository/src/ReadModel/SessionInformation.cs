using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A session as the session lists show it.
    /// </summary>
    public class SessionInformation
    {
        public Guid SessionKey { get; set; }

        public DateTime StartDate { get; set; }

        public int CurrentState { get; set; }

        public string ClientIpAddress { get; set; }

        public string ConnectionType { get; set; }
    }
}
