/*
 * Carries a reconnect count and a reconnect type along with the base event data.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsAutoreconnectEventArgs : SemsMetricEventArgs
    {
        public int ReconnectCount { get; set; }

        public int ReconnectType { get; set; }
    }
}
