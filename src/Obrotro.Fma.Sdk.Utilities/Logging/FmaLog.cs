namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Names shared by the FMA logs.</summary>
    public static class FmaLog
    {
        /// <summary>How detailed a trace message is.</summary>
        public enum SeverityLevel
        {
            Info,
            Verbose,
            Debug
        }
    }
}
