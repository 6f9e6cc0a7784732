/*
 * Suppresses events whose detection time falls inside a fixed window, inclusive at both ends, and
 * logs all others; the window is set once at construction.
 */
using System;
using System.Diagnostics;

namespace Obrotro.Fma.Sdk.EventLog
{
    public class SuppressForTimePeriod : IThrottlingBehaviour
    {
        private DateTime m_supressionStartTime;
        private DateTime m_supressionEndTime;

        public SuppressForTimePeriod (DateTime supressionStartTime, DateTime supressionEndTime)
        {
            // Equal bounds are rejected too, so the window always has a positive length.
            if (supressionStartTime >= supressionEndTime)
            {
                throw new System.ArgumentException("suppression end time must be later than suppression start time");
            }
            this.m_supressionStartTime = supressionStartTime;
            this.m_supressionEndTime = supressionEndTime;
        }

        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, Obrotro.Fma.Sdk.EventLog.EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }
            // Example: for a 10:00 to 11:00 window, an event at exactly 11:00 is suppressed, while
            // one at 11:00:01 is logged.
            if (detectedEvent.Time >= m_supressionStartTime && detectedEvent.Time <= m_supressionEndTime)
            {
                return false;
            }
            return true;
        }
    }
}
