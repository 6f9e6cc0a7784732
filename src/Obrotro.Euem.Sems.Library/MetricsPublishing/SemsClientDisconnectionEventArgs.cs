/*
 * Names the user and winstation of a client disconnection event.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsClientDisconnectionEventArgs : SemsMetricEventArgs
    {
        public string UserName { get; set; }

        public string WinstationName { get; set; }
    }
}
