using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The jobs of a session.
    /// </summary>
    public class SessionJobMapView
    {
        public Guid SessionKey { get; set; }

        public long JobId { get; set; }
    }
}
