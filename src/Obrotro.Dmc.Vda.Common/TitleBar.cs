namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>The states of a title bar element (TITLEBARINFO.rgstate).</summary>
    public enum TitleBar
    {
        STATE_SYSTEM_INVISIBLE = 0x00008000
    }
}
