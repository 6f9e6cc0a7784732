using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Globalization;

namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// Event Data.
    /// </summary>
    public class EventDetails
    {
        private long m_id;
        private Enum m_enumVal;
        private EventLogEntryType m_type;
        private DateTime m_time;
        private Object[] m_args;

       /// <summary>
       /// Id of the event generated.
       /// </summary>
        public Int64 Id
        {
            get { return m_id; }
        }

       /// <summary>
       /// Event generated
       /// </summary>
        public Enum EnumVal
        {
            get { return m_enumVal; }
        }

       /// <summary>
       /// Type of the event. <see cref="EventLogEntryType"/>.
       /// </summary>
        public EventLogEntryType EventType
        {
            get { return m_type; }
        }

       /// <summary>
       /// The time the event was generated.
       /// </summary>
        public DateTime Time
        {
            get { return m_time; }
        }

       /// <summary>
       /// The parameters of the event.
       /// </summary>
        public Object[] Args
        {
            get { return m_args; }
            set { m_args = value; }
        }


        /// <summary>
        /// Creates an object to represent an event being logged.
        /// </summary>
        /// <param name="enumVal">Enum of the event.</param>
        /// <param name="type">Type of the event.</param>
        /// <param name="args">Parameters of the event.</param>
        public EventDetails(Enum enumVal, EventLogEntryType type, Object[] args)
            : this(enumVal, type, args, DateTime.UtcNow)
        {            
        }

        /// <summary>
        /// Lets the manager stamp the event with its timer factory's clock instead of
        /// DateTime.UtcNow.
        /// </summary>
        internal EventDetails(Enum enumVal, EventLogEntryType type, Object[] args, DateTime timeDetected)
        {
            m_enumVal = enumVal;
            // The numeric value of the enum becomes the event id; this throws if enumVal is null.
            m_id = Convert.ToInt64(enumVal, CultureInfo.InvariantCulture);
            m_type = type;
            m_time = timeDetected;
            // The array is kept as given, not copied, so later changes by the caller show through
            // Args.
            m_args = args;
        }

    }
}
