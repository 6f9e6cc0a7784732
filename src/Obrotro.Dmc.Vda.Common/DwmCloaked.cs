namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>Why a window is cloaked (DWMWA_CLOAKED); NONE when it is not.</summary>
    public enum DwmCloaked
    {
        NONE = 0
    }
}
