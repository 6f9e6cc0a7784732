using System.Configuration;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Sinks
{
    /// <summary>
    /// A Testing sink to ensure connectivity is working OK.
    /// </summary>
    public class LoggingSink : Sink, ILogger
    {
        /// <summary>
        /// Default name for this object.
        /// </summary>
        private const string DefaultLoggingSinkName = "Logging Sink";

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public LoggingSink()
        {
            Name = DefaultLoggingSinkName;
        }

        /// <summary>
        /// Logs out details of the event.
        /// </summary>
        /// <param name="sender">Event originator.</param>
        /// <param name="payload">Data from the event.</param>
        protected override void OnEvent(object sender, IDataContainer payload)
        {
            // Both a payload and a configured MessageLogger are required; either missing is
            // treated as a setup mismatch rather than ignored.
            if ((payload != null) && (MessageLogger != null))
            {
                MessageLogger("Sink {0} received payload {1}", Name, payload.ToString());
            }
            else
            {
                // Throwing makes a miswired test pipeline fail loudly instead of appearing
                // connected.
                throw new ConfigurationErrorsException("Provider/Sink configuration mismatch");
            }
        }
    }
}
