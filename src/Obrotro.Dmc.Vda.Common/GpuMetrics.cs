namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>The GPU's usage figures; sent only where a GPU is present.</summary>
    public class GpuMetrics
    {
    }
}
