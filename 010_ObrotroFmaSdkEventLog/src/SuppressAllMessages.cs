namespace Obrotro.Fma.Sdk.EventLog
{
    /// <summary>
    /// A special throttling behaviour which suppresses any event write.
    /// </summary>
    public class SuppressAllMessages : IThrottlingBehaviour
    {
        /// <summary>
        /// This implementation will ALWAYS return false.
        /// </summary>
        /// <param name="manager">The event log manager to call this method.</param>
        /// <param name="eventGroupId">The event log group to check whether logging of detected event should occur.</param>
        /// <param name="detectedEvent">The event to check whether logging of it should occur.</param>
        /// <returns>False.</returns>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            // Adding this to a group blocks every event logged under it.
            return false;
        }
    }
}
