namespace Obrotro.Fma.Sdk.Filtering
{
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>The log of the filtering code: the service's Filtering log.</summary>
    public static class FilteringLog
    {
        public static IFmaLog Log => TypeResolver<ILoggerStore>.Instance?.Filtering ?? FmaNullLog.Instance;
    }
}
