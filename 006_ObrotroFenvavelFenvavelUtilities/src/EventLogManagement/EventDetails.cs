using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.Fenvavel.FenvavelUtilities.EventLogManagement
{
    /// <summary>
    /// Primary details for events.
    /// </summary>
    public class EventDetails
    {
        private readonly long m_Id;
        private readonly Enum m_EnumVal;
        private readonly EventLogEntryType m_Type;
        private readonly DateTime m_Time;

        /// <summary>
        /// The numeric ID of the event.
        /// </summary>
        public long Id
        {
            get
            {
                return this.m_Id;
            }
        }

        /// <summary>
        /// The enumeration value of the event.
        /// </summary>
        public Enum EnumVal
        {
            get { return this.m_EnumVal; }
        }

        /// <summary>
        /// The type of event e.g. error, warning etc.
        /// </summary>
        public EventLogEntryType EventType
        {
            get { return this.m_Type; }
        }

        /// <summary>
        /// The date and time the event is to be marked with.
        /// </summary>
        public DateTime Time
        {
            get { return this.m_Time; }
        }

        /// <summary>
        /// The arguments to be passed to the event.
        /// </summary>
        public object[] Args { get; set; }

        /// <summary>
        /// Build an event details object, that will associate the current items for logging or auditing.
        /// </summary>
        /// <param name="enumVal">The enumeration value for the event being created.</param>
        /// <param name="type">The type of event being created.</param>
        /// <param name="args">The arguments to be passed with the event.</param>
        public EventDetails(Enum enumVal, EventLogEntryType type, object[] args): this(enumVal, type, args, DateTime.UtcNow) { }

        /// <summary>
        /// Build an event details object, that will associate the current items for logging or auditing. Provides ability to assume event detection time.
        /// </summary>
        /// <param name="enumVal">The enumeration value for the event being created.</param>
        /// <param name="type">The type of event being created.</param>
        /// <param name="args">The arguments to be passed with the event.</param>
        /// <param name="timeDetected">The time at which the event was created.</param>
        // Made internal for test purposes.
        internal EventDetails(Enum enumVal, EventLogEntryType type, object[] args, DateTime timeDetected)
        {
            this.m_EnumVal = enumVal;
            // The enum's underlying numeric value becomes the Id; any underlying type that fits in
            // Int64 converts.
            this.m_Id = Convert.ToInt64(enumVal, CultureInfo.InvariantCulture);
            this.m_Type = type;
            this.m_Time = timeDetected;

            // The array is stored as passed, without a copy, so later changes the caller makes to
            // it show up here.
            this.Args = args;
        }
    }
}
