namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The machine's memory and processor use, in percent.</summary>
    public class MachineMetrics
    {
        public int PercentageMemoryUsage { get; set; }
        public int PercentageProcessorUsage { get; set; }
    }
}
