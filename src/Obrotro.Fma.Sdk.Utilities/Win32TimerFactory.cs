namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The timer factory of part 006 under the name the FMA callers use.</summary>
    public class Win32TimerFactory : Obrotro.Fenvavel.FenvavelUtilities.Win32TimerFactory
    {
    }
}
