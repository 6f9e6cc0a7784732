namespace Obrotro.Monitor.VdaPlugin
{
    using System.Configuration;

    /// <summary>
    /// The logon metrics provider's settings (VdaPlugin.config, section LogonMetricsConfigSection).
    /// </summary>
    public class LogonMetricsConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = SimModes.Off)]
        public int SimulationMode => (int)this["SimulationMode"];
    }
}
