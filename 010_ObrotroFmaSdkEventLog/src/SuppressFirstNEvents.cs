using System;
using System.Diagnostics;
namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// This event logging behavior will suppress the first N events,
    /// optionally only within a time span from the first event
    /// </summary>
    public class SuppressFirstNEvents : IThrottlingBehaviour
    {
        //record the time of when this type of event is first logged
        private DateTime? m_firstEventLogTime;

        // the time span for which this event will be suppressed
        private TimeSpan m_suppressionTimeSpan;

        // the number of events that will be suppressed
        private int m_eventCap;

        // the counter to record the number of suppressed events
        private int m_suppressedEventCount;

        /// <summary>
        /// TimeSpan.MaxValue makes the time limit unreachable, so exactly the first n events are
        /// suppressed regardless of spacing.
        /// </summary>
        public SuppressFirstNEvents(int n) : this(n, TimeSpan.MaxValue)
        {
        }

        public SuppressFirstNEvents(int n, TimeSpan suppressionTimeSpan)
        {
            this.m_suppressionTimeSpan = suppressionTimeSpan;
            this.m_eventCap = n;
        }

        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // Once the cap is reached, every later event is logged. With n = 0 nothing is ever
            // suppressed.
            if (m_suppressedEventCount >= m_eventCap)
            {
                return true;
            }

            if (!m_firstEventLogTime.HasValue)
            {
                // The first event fixes the start of the window; it is not reset later, so the
                // window is measured from that event only.
                m_firstEventLogTime = detectedEvent.Time;
                ++m_suppressedEventCount;
                return false;
            }

            // Once more than the span has passed since the first event, all events are logged even
            // if fewer than n were suppressed.
            if (detectedEvent.Time - m_firstEventLogTime.Value > m_suppressionTimeSpan)
            {
                return true;
            }

            // The counter is not shared across threads under any lock, so counts assume calls are
            // serialized by the caller.
            if (m_suppressedEventCount >= m_eventCap)
            {
                return true;
            }

            ++m_suppressedEventCount;
            return false;
        }
    }
}
