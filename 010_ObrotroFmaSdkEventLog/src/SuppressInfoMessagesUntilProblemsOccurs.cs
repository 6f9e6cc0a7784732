using System;
using System.Diagnostics;

namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// Stateful per group: the flag remembers whether a problem occurred since the last information
    /// event.
    /// </summary>
    public class SuppressInfoMessagesUntilProblemsOccurs : IThrottlingBehaviour
    {
        // if we had received an Error or Warning record since the last information record.
        private bool m_hadProblemRecord;

        /// <summary>
        /// This algorithm uses the below rules to set throttling:
        /// - All warning and errors are not throttled.
        /// - An information event is not throttled only if it follows an error or warning.
        /// - All other information events are throttled.
        /// </summary>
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

            bool result = false;

            if (detectedEvent.EventType == EventLogEntryType.Warning || detectedEvent.EventType == EventLogEntryType.Error)
            {
                // Warnings and errors are always logged and arm the next information event to be
                // logged.
                m_hadProblemRecord = true;
                result = true;
            }
            else
            {
                // Only the first information event after a problem is logged.
                if (m_hadProblemRecord)
                {
                    result = true;
                }
                // Cleared on every information event, so a second consecutive information event is
                // suppressed.
                m_hadProblemRecord = false;
            }

            return result;
        }
    }
}
