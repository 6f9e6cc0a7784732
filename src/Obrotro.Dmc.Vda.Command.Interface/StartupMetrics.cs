namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>One startup metric: its name and duration in milliseconds.</summary>
    public class StartupMetrics
    {
        public string MetricName { get; set; }
        public int Duration { get; set; }
    }
}
