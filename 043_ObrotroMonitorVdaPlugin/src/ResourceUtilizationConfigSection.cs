namespace Obrotro.Monitor.VdaPlugin
{
    using System.Configuration;

    /// <summary>
    /// Representation of the VdaPlugin.exe.config file
    /// </summary>
    public class ResourceUtilizationConfigSection : ConfigurationSection 
    {
        /// <summary>
        /// the interval in seconds between resource utilization collection
        /// </summary>
        [ConfigurationProperty("ResourceCollectionInterval", IsRequired = true)]
        public int ResourceCollectionInterval
        {
            // A zero or negative value falls back to the default. For example, 0 or -5 gives 15.
            get
            {
                // defaults to 15 seconds
                return (((int)this["ResourceCollectionInterval"]) > 0 ? (int)this["ResourceCollectionInterval"] : 15);
            }

            set
            {
                this["ResourceCollectionInterval"] = value;
            }
        }

        /// <summary>
        /// the interval in seconds between resource utilization being pushed
        /// </summary>
        [ConfigurationProperty("ResourcePushInterval", IsRequired = true)]
        public int ResourcePushInterval
        {
            get
            {
                // defaults to 60 seconds
                return (((int)this["ResourcePushInterval"]) > 0 ? (int)this["ResourcePushInterval"] : 60);
            }

            set
            {
                this["ResourcePushInterval"] = value;
            }
        }

        /// <summary>
        /// the interval in seconds between process metrics collection
        /// </summary>
        [ConfigurationProperty("ProcessCollectionInterval", IsRequired = true)]
        public int ProcessCollectionInterval
        {
            get
            {
                // defaults to 60 seconds
                return (((int)this["ProcessCollectionInterval"]) > 0 ? (int)this["ProcessCollectionInterval"] : 60);
            }

            set
            {
                this["ProcessCollectionInterval"] = value;
            }
        }

        /// <summary>
        /// the interval in seconds between process metrics being pushed
        /// </summary>
        [ConfigurationProperty("ProcessPushInterval", IsRequired = true)]
        public int ProcessPushInterval
        {
            get
            {
                // defaults to 300 seconds
                return (((int)this["ProcessPushInterval"]) > 0 ? (int)this["ProcessPushInterval"] : 300);
            }

            set
            {
                this["ProcessPushInterval"] = value;
            }
        }

        /// <summary>
        /// the namespace to query ICA RTT from
        /// </summary>
        [ConfigurationProperty("IcaRttNamespace", IsRequired = true)]
        public string IcaRttNamespace
        {
            get
            {
                return (string)this["IcaRttNamespace"];
            }

            set
            {
                this["IcaRttNamespace"] = value;
            }
        }

        /// <summary>
        /// the query to use for ICA RTT collection
        /// </summary>
        [ConfigurationProperty("IcaRttQuery", IsRequired = true)]
        public string IcaRttQuery
        {
            get
            {
                return (string)this["IcaRttQuery"];
            }

            set
            {
                this["IcaRttQuery"] = value;
            }
        }

        /// <summary>
        /// the namespace to query system resource utilization from
        /// </summary>
        [ConfigurationProperty("ResourceNamespace", IsRequired = true)]
        public string ResourceNamespace
        {
            get
            {
                return (string)this["ResourceNamespace"];
            }

            set
            {
                this["ResourceNamespace"] = value;
            }
        }

        /// <summary>
        /// the namespace to query process information from
        /// </summary>
        [ConfigurationProperty("ProcessNamespace", IsRequired = true)]
        public string ProcessNamespace
        {
            get
            {
                return (string)this["ProcessNamespace"];
            }

            set
            {
                this["ProcessNamespace"] = value;
            }
        }

        /// <summary>
        /// the query to use for CPU collection
        /// </summary>
        [ConfigurationProperty("CpuUsageQuery", IsRequired = true)]
        public string CpuUsageQuery
        {
            get
            {
                return (string)this["CpuUsageQuery"];
            }

            set
            {
                this["CpuUsageQuery"] = value;
            }
        }

        /// <summary>
        /// the query to use for total memory collection
        /// </summary>
        [ConfigurationProperty("TotalMemoryQuery", IsRequired = true)]
        public string TotalMemoryQuery
        {
            get
            {
                return (string)this["TotalMemoryQuery"];
            }

            set
            {
                this["TotalMemoryQuery"] = value;
            }
        }

        /// <summary>
        /// the query to use for available memory collection
        /// </summary>
        [ConfigurationProperty("AvailableMemoryQuery", IsRequired = true)]
        public string AvailableMemoryQuery
        {
            get
            {
                return (string)this["AvailableMemoryQuery"];
            }

            set
            {
                this["AvailableMemoryQuery"] = value;
            }
        }

        /// <summary>
        /// the query to use for process metrics collection
        /// </summary>
        [ConfigurationProperty("ProcessDetailsQuery", IsRequired = true)]
        public string ProcessDetailsQuery
        {
            get
            {
                return (string)this["ProcessDetailsQuery"];
            }

            set
            {
                this["ProcessDetailsQuery"] = value;
            }
        }

        /// <summary>
        /// the simulation mode
        /// </summary>
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = SimModes.Off)]
        public int SimulationMode 
        {
            get
            {
                // Optional, with a default of 0, and returned as is without the positive check
                // used by the interval properties.
                return ((int)this["SimulationMode"]);
            }

            set
            {
                this["SimulationMode"] = value;
            }
        }

        /// <summary>
        /// the paths for the simulation files
        /// </summary>
        [ConfigurationProperty("SimulationFilePath", IsRequired = false, DefaultValue = "")]
        public string SimulationFilePath
        {
            get
            {
                return (string)this["SimulationFilePath"];
            }

            set
            {
                this["SimulationFilePath"] = value;
            }
        }

        /// <summary>
        /// the number of top server OS processes to retrieve
        /// </summary>
        [ConfigurationProperty("ServerOsNumTopProcesses", IsRequired = true)]
        public int ServerOsNumTopProcesses
        {
            get
            {
                // defaults to 50 processes
                return (((int)this["ServerOsNumTopProcesses"]) > 0 ? (int)this["ServerOsNumTopProcesses"] : 50);
            }

            set
            {
                this["ServerOsNumTopProcesses"] = value;
            }
        }

        /// <summary>
        /// the number of top desktop OS processes to retrieve
        /// </summary>
        [ConfigurationProperty("DesktopOsNumTopProcesses", IsRequired = true)]
        public int DesktopOsNumTopProcesses
        {
            get
            {
                // defaults to 25 processes
                return (((int)this["DesktopOsNumTopProcesses"]) > 0 ? (int)this["DesktopOsNumTopProcesses"] : 25);
            }

            set
            {
                this["DesktopOsNumTopProcesses"] = value;
            }
        }

        /// <summary>
        /// the interval in seconds between disk metrics collection
        /// </summary>
        [ConfigurationProperty("DiskMetricsCollectionInterval", IsRequired = true)]
        public int DiskMetricsCollectionInterval
        {
            get
            {
                // defaults to 5 minutes
                return (((int)this["DiskMetricsCollectionInterval"]) > 0 ? (int)this["DiskMetricsCollectionInterval"] : 300);
            }

            set
            {
                this["DiskMetricsCollectionInterval"] = value;
            }
        }

        /// <summary>
        /// the interval in seconds between disk metrics being pushed
        /// </summary>
        [ConfigurationProperty("DiskMetricsPushInterval", IsRequired = true)]
        public int DiskMetricsPushInterval
        {
            // For example, 0 gives 3600 seconds, which is one hour.
            get
            {
                // defaults to 1 hour
                return (((int)this["DiskMetricsPushInterval"]) > 0 ? (int)this["DiskMetricsPushInterval"] : 3600);
            }

            set
            {
                this["DiskMetricsPushInterval"] = value;
            }
        }
    }
}
