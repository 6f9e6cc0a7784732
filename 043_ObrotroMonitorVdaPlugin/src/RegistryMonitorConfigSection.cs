/*
 * Exposes a configuration section with three required string settings. SessionKeyMonitor uses
 * RegistryEventQuery as its WMI event query and RegistryKey as the HKLM path that holds session
 * entries.
 */
using System.Configuration;

namespace Obrotro.Monitor.VdaPlugin
{
    public class RegistryMonitorConfigSection : ConfigurationSection
    {

        [ConfigurationProperty("RegistryEventQuery", IsRequired = true)]
        public string RegistryEventQuery
        {
            get
            {
                return (string)this["RegistryEventQuery"];
            }
            set
            {
                this["RegistryEventQuery"] = value;
            }
        }

        /// <summary>
        /// Kept as a string, so any numeric meaning has to be parsed by the code that reads it.
        /// </summary>
        [ConfigurationProperty("RegistryEventTimeout", IsRequired = true)]
        public string RegistryEventTimeout
        {
            get
            {
                return (string)this["RegistryEventTimeout"];
            }
            set
            {
                this["RegistryEventTimeout"] = value;
            }
        }

        [ConfigurationProperty("RegistryKey", IsRequired = true)]
        public string RegistryKey
        {
            get
            {
                return (string)this["RegistryKey"];
            }
            set
            {
                this["RegistryKey"] = value;
            }
        }
    }
}
