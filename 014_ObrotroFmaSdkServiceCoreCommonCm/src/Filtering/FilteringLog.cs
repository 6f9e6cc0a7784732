namespace Obrotro.Fma.Sdk.Filtering
{
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>The log of the filtering code: the service's Filtering log.</summary>
    public static class FilteringLog
    {
        private static IFmaLog source;

        public static IFmaLog Log => source ?? TypeResolver<ILoggerStore>.Instance?.Filtering ?? FmaNullLog.Instance;

        public static void ChangeLogSource(IFmaLog log)
        {
            source = log;
        }
    }
}
