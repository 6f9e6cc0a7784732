namespace Obrotro.Monitor.VdaPlugin
{
    using System.Threading;
    using Obrotro.Monitor.HotfixInventory;
    using Obrotro.Monitor.Pipeline;

    /// <summary>
    /// The desktop's hotfix inventory, read from the registry while the provider runs; the broker asks for it with the
    /// synchronous command CollectHotfixInformation (VdaCommandReceiver). Until the provider starts, hotfixAnalysis is null.
    /// </summary>
    public class HotfixDataProvider : Provider
    {
        private const string HotfixDataProviderName = "HotfixDataProvider";

        /// <summary>
        /// The hotfixes of this machine, or null while the provider is not started.
        /// </summary>
        public static HotfixInformation hotfixAnalysis;

        private HotfixInformation started;

        public HotfixDataProvider()
        {
            Name = HotfixDataProviderName;
        }

        public override void StartDataMonitor()
        {
            PluginLog.TraceMsg("{0} start data monitor", HotfixDataProviderName);
            var log = PluginLog.Instance;
            hotfixAnalysis = started = new HotfixInformation(
                new AggregatingHotfixInformationSource(log, new ModernRegistryHotfixSource(log), new LegacyRegistryHotfixSource(log)), log);
        }

        public override void StopDataMonitor()
        {
            PluginLog.TraceMsg("{0} stop data monitor", HotfixDataProviderName);
            // Only this provider's own inventory: another plug-in instance may have started since.
            Interlocked.CompareExchange(ref hotfixAnalysis, null, started);
            started?.Dispose();
            started = null;
        }
    }
}
