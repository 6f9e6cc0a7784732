namespace Obrotro.Fma.Sdk.EventLog
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.Eventing;

    /// <summary>
    /// Provides details of a detected event
    /// </summary>
    /// <remarks>
    /// A detected event is a recorded event that alerted
    ///           us of some condition.    
    ///          
    /// This is a read-only class
    /// </remarks>
    public class EventDetails
    {
        private long m_id;
        private object[] m_args;
        private EventDescriptor m_descriptor;
        private DateTime m_time;

        /// <summary>
        /// Creates an instance of this class   
        /// </summary>
        /// <param name="descriptor">Metadata for the event</param>
        /// <param name="time">Time at which the event was detected</param>
        /// <param name="args">Arguments of the event detail</param>
        public EventDetails(EventDescriptor descriptor, DateTime time, params object[] args)
        {
            // Id is copied from the descriptor; the descriptor is a value type, so later changes
            // to the caller's copy do not affect this event.
            m_id = descriptor.EventId;
            m_args = args;
            if (m_args == null)
            {
                // Null args become an empty array, so Args is never null and comparisons can read
                // Length without a check.
                m_args = new object[0];
            }
            m_descriptor = descriptor;
            m_time = time;
        }
        /// <summary>
        /// Variable argument list of the event.
        /// Will not be null
        /// (Note:  This is a property, but <emph>NOT MEANT TO BE SET</emph> by 
        ///         client code)
        /// </summary>
        public object[] Args
        {
            get { return m_args; }
        }

        /// <summary>
        /// Id of the event
        /// (Note:  This is a property, but <emph>NOT MEANT TO BE SET</emph> by 
        ///         client code)
        /// </summary>
        public long Id
        {
            get { return m_id; }
        }

        public EventDescriptor Descriptor
        {
            get { return m_descriptor; }
        }

        public EventLogEntryType EventType
        {
            // Maps the descriptor level (critical, error, warning, other) onto EventLogEntryType
            // members; levels without a closer match are reported as Information.
            get
            {
                switch (m_descriptor.Level)
                {
                    case 1:
                    case 2: return EventLogEntryType.Error;
                    case 3: return EventLogEntryType.Warning;
                    default: return EventLogEntryType.Information;
                }
            }
        }

        public DateTime Time
        {
            // Time supplied by the caller at detection; time-based behaviours use it instead of
            // the current clock.
            get { return m_time; }
        }
    }
}
