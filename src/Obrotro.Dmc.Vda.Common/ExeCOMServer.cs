namespace Obrotro.Dmc.Vda.Common
{
    using System;

    /// <summary>
    /// The COM local server that serves the session objects in a user's session. It quits once it has been idle
    /// for a while; each use of the session object restarts that idle time.
    /// </summary>
    public sealed class ExeCOMServer
    {
        private static readonly ExeCOMServer instance = new ExeCOMServer();

        private ExeCOMServer()
        {
            this.LastUsed = DateTime.UtcNow;
        }

        public static ExeCOMServer Instance
        {
            get { return instance; }
        }

        /// <summary>When the server was last used (UTC); its idle time counts from here.</summary>
        public DateTime LastUsed { get; private set; }

        public void ResetIdleTimer()
        {
            this.LastUsed = DateTime.UtcNow;
        }
    }
}
