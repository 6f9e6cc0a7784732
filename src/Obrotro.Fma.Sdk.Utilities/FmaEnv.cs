namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Where the FMA services run.</summary>
    public static class FmaEnv
    {
        /// <summary>True: the services run on the customer's own machines (no cloud deployment here).</summary>
        public static bool IsOnPrem
        {
            get { return true; }
        }
    }
}
