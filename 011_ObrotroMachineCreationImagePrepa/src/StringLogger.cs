/*
 * Appends each trace message as a line, prefixed with the current UTC time, to a caller-supplied
 * StringBuilder; derived classes decide what closing does.
 */
using System;
using System.Globalization;
using System.Text;

namespace Obrotro.MachineCreation.ImagePreparation
{
    /// <summary>
    /// Base class for logging to an in-memory StringBuilder.
    /// </summary>
    internal abstract class StringLogger : ILogSink
    {
        private StringBuilder Log { get; set; }

        protected StringLogger(StringBuilder log)
        {
            Log = log;
        }

        public virtual void TraceMessage(string format, params object[] args)
        {
            // Both the message and the timestamp use the invariant culture, so log text does not
            // change with the machine's locale.
            Log.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}:{1}", DateTime.UtcNow,
                string.Format(CultureInfo.InvariantCulture, format, args)));
        }

        public abstract void Close();
    }
}
