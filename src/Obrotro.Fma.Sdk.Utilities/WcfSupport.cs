namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Part 006's WcfSupport under the name the FMA callers use.</summary>
    public class WcfSupport : Obrotro.Fenvavel.FenvavelUtilities.WcfSupport
    {
    }
}
