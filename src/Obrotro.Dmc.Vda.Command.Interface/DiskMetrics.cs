namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The machine's disk reads and writes per second and time per transfer.</summary>
    public class DiskMetrics
    {
        public int ReadOperationsPerSec { get; set; }
        public int WriteOperationsPerSec { get; set; }
        public double AverageDiskSecPerTransfer { get; set; }
    }
}
