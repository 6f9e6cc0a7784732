namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The retry algorithm of part 006 under the name the FMA callers use.</summary>
    public class SimpleBinaryExponentialRetryAlgorithm : Obrotro.Fenvavel.FenvavelUtilities.SimpleBinaryExponentialRetryAlgorithm
    {
        public SimpleBinaryExponentialRetryAlgorithm(int startValueLowerBound, int startValueUpperBound, int maxRetryInterval)
            : base(startValueLowerBound, startValueUpperBound, maxRetryInterval)
        {
        }
    }
}
