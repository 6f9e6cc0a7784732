/*
 * A session's startup metrics, split into client and server lists, each paired with a
 * StartupMetricsState, plus whether the session was reconnected.
 */
namespace Obrotro.Dmc.Vda.Command.Interface
{
    using System.Collections.ObjectModel;

    /// <summary>The client and server startup metrics of a session.</summary>
    public class StartupMetricsReply
    {
        public StartupMetricsState ClientDataState { get; set; }
        public StartupMetricsState ServerDataState { get; set; }
        public Collection<StartupMetrics> ServerStartupMetrics { get; set; }
        public Collection<StartupMetrics> ClientStartupMetrics { get; set; }
        public bool IsReconnected { get; set; }
    }
}
