/*
 * Exposes one integer setting per payload type from a configuration section. Each is an attribute
 * read through the base indexer, and it is 0 when the attribute is absent.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System.Configuration;

    /// <summary>
    /// The VdaPayload.PayloadFlags of each payload type (VdaPlugin.config, section PayloadConfigSection).
    /// </summary>
    public class PayloadConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The attribute name must match the string passed to the indexer. The int cast holds
        /// because the property type, and so the parsed value and the default, is int.
        /// </summary>
        [ConfigurationProperty("VdaResourceUtilization", DefaultValue = 0)]
        public int VdaResourceUtilization => (int)this["VdaResourceUtilization"];

        [ConfigurationProperty("VdaLogonDuration", DefaultValue = 0)]
        public int VdaLogonDuration => (int)this["VdaLogonDuration"];

        [ConfigurationProperty("VdaEuemLogonClientStartup", DefaultValue = 0)]
        public int VdaEuemLogonClientStartup => (int)this["VdaEuemLogonClientStartup"];

        [ConfigurationProperty("VdaEuemLogonServerStartup", DefaultValue = 0)]
        public int VdaEuemLogonServerStartup => (int)this["VdaEuemLogonServerStartup"];

        [ConfigurationProperty("VdaEuemAutoReconnectsContainer", DefaultValue = 0)]
        public int VdaEuemAutoReconnectsContainer => (int)this["VdaEuemAutoReconnectsContainer"];

        [ConfigurationProperty("ApplicationLaunchFailures", DefaultValue = 0)]
        public int ApplicationLaunchFailures => (int)this["ApplicationLaunchFailures"];
    }
}
