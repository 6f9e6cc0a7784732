namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>The GPU's static data; sent only where a GPU is present.</summary>
    public class GpuInfo
    {
    }
}
