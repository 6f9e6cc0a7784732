namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>Whether startup metrics were found and are current.</summary>
    public enum StartupMetricsState
    {
        Success,
        Failure,
        OutdatedData
    }
}
