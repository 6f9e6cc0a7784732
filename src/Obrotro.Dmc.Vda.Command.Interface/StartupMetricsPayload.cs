namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The broker session whose startup metrics are asked for.</summary>
    public class StartupMetricsPayload
    {
        public string SessionId { get; set; }
    }
}
