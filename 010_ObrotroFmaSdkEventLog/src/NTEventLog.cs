using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Principal;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// Represents the event log.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    public class NTEventLog : System.Diagnostics.EventLog, INTEventLog
    {
        #region Static methods

        const String EVENT_SOURCE = "Obrotro Broker Service";

        /// <summary>
        /// Shared by the static Log* helpers and created when the class is first used, with the
        /// fixed default source.
        /// </summary>
        private static NTEventLog c_Instance = new NTEventLog();

        /// <summary>
        /// Logs error <paramref name="args"/> for specified event id. Passes to WriteEvent() method to
        /// write to the Event log  
        /// </summary>
        /// <param name="id">The Event id to lookup for logging event.</param>
        /// <param name="args">Zero or more arguments for formatting the message.</param>
        public static void LogError(Enum id, params Object[] args)
        {
            // The numeric value of the enum becomes the event id.
            c_Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Error);
        }

        /// <summary>
        /// Logs warning <paramref name="args"/> for specified event id. Passes to WriteEvent() method 
        /// to write to the Event log 
        /// </summary>
        /// <param name="id">The Event id to lookup for logging event.</param>
        /// <param name="args">Zero or more arguments for formatting the message.</param>
        public static void LogWarning(Enum id, params Object[] args)
        {
            c_Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Logs info <paramref name="args"/> for specified event id. Passes to WriteEvent() method 
        /// to write to the Event log  
        /// </summary>
        /// <param name="id">The Event id to lookup for logging event.</param>
        /// <param name="args">Zero or more arguments for formatting the message.</param>
        public static void LogInfo(Enum id, params Object[] args)
        {
            c_Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Information);
        }

        /// <summary>
        /// Write the message to the event log system
        /// </summary>
        /// <param name="type">Type of the message to be written.</param>
        /// <param name="id">event id to lookup for event message</param>
        /// <param name="args">Any arguments to be substituted into that message</param>
        public void LogEvent(EventLogEntryType type, long id, params Object[] args)
        {
            WriteEvent(id, args, type);
        }

        #endregion

        /// <summary>
        /// Registers event source
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "WriteEvent calls this, so it's OK to override.")]
        public static void RegisterEventSource(String eventLogSource)
        {
            if (String.IsNullOrEmpty(eventLogSource))
            {
                throw new ArgumentNullException("eventLogSource");
            }

            // Changes the source for every later static Log* call.
            c_Instance.Source = eventLogSource;
        }

        /// <summary>
        /// Write the message to the event log system
        /// </summary>
        /// <param name="eventId">event id to lookup for event message</param>
        /// <param name="args">Any arguments to be substituted into that message</param>
        /// <param name="type">Type of the message to be written.</param>
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "WriteEvent calls this, so it's OK to override.")]
        private void WriteEvent(Int64 eventId, object[] args, EventLogEntryType type)
        {
            try
            {
                // Category is always 0.
                EventInstance instance = new EventInstance(eventId, 0 /* category */, type);
                base.WriteEvent(instance, args);
            }
            catch (Exception exception)
            {
                // Write failures are traced and swallowed, never thrown to callers.
                Utilities.Log.TraceMsg("An error has occured while tracing error to event log. Original event id {0}, EventLog type {1}, Exception: "
                + "\n{2}", eventId, type.ToString(), exception);
            }
        }


        /// <summary>
        /// Creates an event log instance for use by the product. Before use the source must be set.
        /// </summary>
        internal NTEventLog(String eventSource)
        {
            // An empty source is rejected too, with an ArgumentNullException.
            if (String.IsNullOrEmpty(eventSource))
            {
                throw new ArgumentNullException("eventSource", "event source cannot be null or empty");
            }

            this.Source = eventSource;
        }

        private NTEventLog()
        {
            this.Source = EVENT_SOURCE;
        }

    }
}
