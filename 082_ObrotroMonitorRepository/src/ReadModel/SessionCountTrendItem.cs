using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The connected, disconnected and concurrent sessions of a desktop group at a trend time.
    /// </summary>
    public class SessionCountTrendItem
    {
        public DateTime Date { get; set; }

        public string Name { get; set; }

        public int ConnectedCount { get; set; }

        public int DisconnectedCount { get; set; }

        public int ConcurrentCount { get; set; }
    }
}
