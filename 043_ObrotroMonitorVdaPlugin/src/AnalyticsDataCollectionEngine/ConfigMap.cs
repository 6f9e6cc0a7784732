/*
 * Pairs a ConfigData entry with the ManagementObjectSearcher that WmiDataCollector builds and
 * reruns for it.
 */
using System.Management;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class ConfigMap
    {
        public ConfigData classobj;
        public ManagementObjectSearcher mgmtsearcher;
    }
}
