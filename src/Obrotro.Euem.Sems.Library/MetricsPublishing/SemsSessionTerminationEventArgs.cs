/*
 * Adds nothing to the base event; the event type alone signals the termination.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsSessionTerminationEventArgs : SemsMetricEventArgs
    {
    }
}
