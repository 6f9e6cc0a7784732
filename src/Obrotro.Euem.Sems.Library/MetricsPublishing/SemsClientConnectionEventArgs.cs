/*
 * Describes a client connection event: the client machine's address and name, the user and
 * winstation, a version number and the id and timestamp of a passthrough client session.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsClientConnectionEventArgs : SemsMetricEventArgs
    {
        public string ClientMachineAddress { get; set; }

        public string ClientMachineName { get; set; }

        public int EuemVersion { get; set; }

        public int PassthroughClientSessionId { get; set; }

        public int PassthroughClientSessionTimestamp { get; set; }

        public string UserName { get; set; }

        public string WinstationName { get; set; }
    }
}
