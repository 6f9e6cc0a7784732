namespace Obrotro.Monitor.VdaPlugin
{
    using System.Configuration;

    /// <summary>
    /// Class EuemWmiConfigSection
    /// </summary>
    public class EuemWmiConfigSection : ConfigurationSection
    {
        /// <summary>
        ///  Gets or sets EUEM wmi namespace.
        /// </summary>     
        [ConfigurationProperty("EuemWmiNamespace", IsRequired = true)]
        public string EuemWmiNamespace
        {
            // Required attribute. Loading the section fails if it is absent from the configuration
            // file.
            get
            {
                return (string)this["EuemWmiNamespace"];
            }
            set
            {
                this["EuemWmiNamespace"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets EUEM event query.
        /// </summary>     
        [ConfigurationProperty("EuemEventQuery", IsRequired = true)]
        public string EuemEventQuery
        {
            // Required attribute. The query text is returned as written in the configuration file.
            get
            {
                return (string)this["EuemEventQuery"];
            }
            set
            {
                this["EuemEventQuery"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets EUEM client startup query.
        /// </summary>        
        [ConfigurationProperty("EuemClientStartupQuery", IsRequired = true)]
        public string EuemClientStartupQuery
        {
            // Required attribute, so the configuration must carry a client startup query.
            get
            {
                return (string)this["EuemClientStartupQuery"];
            }
            set
            {
                this["EuemClientStartupQuery"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets EUEM server startup query.
        /// </summary>     
        [ConfigurationProperty("EuemServerStartupQuery", IsRequired = true)]
        public string EuemServerStartupQuery
        {
            // Required attribute, so the configuration must carry a server startup query.
            get
            {
                return (string)this["EuemServerStartupQuery"];
            }
            set
            {
                this["EuemServerStartupQuery"] = value;
            }

        }

        /// <summary>
        ///  Gets or sets EUEM service name.
        /// </summary>     
        [ConfigurationProperty("EuemServiceName", IsRequired = true)]
        public string EuemServiceName
        {
            // Required attribute that holds the service name as text.
            get
            {
                return (string)this["EuemServiceName"];
            }
            set
            {
                this["EuemServiceName"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets EUEM wait for status change.
        /// </summary>     
        [ConfigurationProperty("EuemWaitForStatusChange", IsRequired = true)]
        public string EuemWaitForStatusChange
        {
            // Required attribute. It is stored as text, so any numeric meaning is left to the
            // caller to parse.
            get
            {
                return (string)this["EuemWaitForStatusChange"];
            }
            set
            {
                this["EuemWaitForStatusChange"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets the Workflow trace name for ClientStartup
        /// </summary>    
        [ConfigurationProperty("ClientStartup", IsRequired = true)]
        public string ClientStartup
        {
            // Required attribute that holds the client startup trace name.
            get
            {
                return (string)this["ClientStartup"];
            }
            set
            {
                this["ClientStartup"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets the Workflow trace name for ServerStartup
        /// </summary>    
        [ConfigurationProperty("ServerStartup", IsRequired = true)]
        public string ServerStartup
        {
            // Required attribute that holds the server startup trace name.
            get
            {
                return (string)this["ServerStartup"];
            }
            set
            {
                this["ServerStartup"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets the WMI auto reconnect query
        /// </summary>    
        [ConfigurationProperty("EuemAutoReconnectQuery", IsRequired = true)]
        public string EuemAutoReconnectQuery
        {
            // Required attribute that holds the auto reconnect query.
            get
            {
                return (string)this["EuemAutoReconnectQuery"];
            }
            set
            {
                this["EuemAutoReconnectQuery"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets the Workflow trace name for AutoReconnect
        /// </summary>    
        [ConfigurationProperty("AutoReconnect", IsRequired = true)]
        public string AutoReconnect
        {
            // Required attribute that holds the auto reconnect trace name.
            get
            {
                return (string)this["AutoReconnect"];
            }
            set
            {
                this["AutoReconnect"] = value;
            }
        }

        /// <summary>
        ///  Gets or sets AutoReconnectPushInterval setting.
        /// </summary>    
        [ConfigurationProperty("AutoReconnectPushInterval", IsRequired = true)]
        public int AutoReconnectPushInterval
        {
            get
            {
                // Set default to be 300s
                int pushIntervalInSecond = 300;
                // Zero or a negative value falls back to 300 seconds. For example, a setting of 0
                // gives 300, while 120 stays 120.
                if ((int)this["AutoReconnectPushInterval"] > 0)
                {
                    pushIntervalInSecond = (int)this["AutoReconnectPushInterval"];
                }
                return pushIntervalInSecond;
            }
            set
            {
                // The raw value is stored as given, so a non-positive value is only replaced when
                // it is read.
                this["AutoReconnectPushInterval"] = value;
            }
        }
    }
}
