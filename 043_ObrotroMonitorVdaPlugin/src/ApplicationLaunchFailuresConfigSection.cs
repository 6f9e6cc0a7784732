using System.Configuration;
using System.Linq;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Configuration information for application launch failures data collection
    /// </summary>
    public class ApplicationLaunchFailuresConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The time for which the application launch failure (Errors and Waring reported in Monitor ) aggregation needs to be performed .
        /// </summary>
        [ConfigurationProperty("AppFailuresPushInterval", IsRequired = true)]
        public int AppFailuresPushInterval
        {
            get
            {
                // Zero or negative values fall back to the default here, but the setter stores
                // whatever it is given.
                if (0  <  (int)this["AppFailuresPushInterval"])
                {
                    return (int)this["AppFailuresPushInterval"];
                }
                else
                {
                    // Default push interval of 300 seconds when the configured value is not
                    // positive.
                    return 300; // Seconds 
                }
            }
            set
            {
                this["AppFailuresPushInterval"] = value;
            }
        }

        /// <summary>
        /// The time after which the collector service will be processing the the application failures and its respective browser initiators .
        /// </summary>

        [ConfigurationProperty("AppFailureProcessInterval", IsRequired = true)]
        public int AppFailureProcessInterval
        {
            get
            {
                if (0 < (int)this["AppFailureProcessInterval"])
                {
                    return (int)this["AppFailureProcessInterval"];
                }
                else
                {
                    // Default of 10 seconds when the configured value is not positive.
                    return 10; // Seconds 
                }
            }
            set
            {
                this["AppFailureProcessInterval"] = value;
            }
        }

        /// <summary>
        /// Cleanup pending items from cache after a duration..
        /// </summary>
        [ConfigurationProperty("CleanCachedData", IsRequired = false)]
        public int CleanCachedData
        {
            get
            {
                if (0 < (int)this["CleanCachedData"])
                {
                    return (int)this["CleanCachedData"];
                }
                else
                {
                    // The property is optional and has no DefaultValue, so when it is absent the
                    // unboxed int is 0 and the getter returns 300.
                    return 300; // Seconds
                }
            }
            set
            {
                this["CleanCachedData"] = value;
            }
        }

        /// <summary>
        /// ETW Trace event for the Application faults (Error) reported by Windows 
        /// </summary>
        [ConfigurationProperty("WQLEtwTraceErrorQuery", IsRequired = true)]
        public string WQLEtwTraceErrorQuery
        {
            get
            {
                return (string)this["WQLEtwTraceErrorQuery"];
            }
            set
            {
                this["WQLEtwTraceErrorQuery"] = value;
            }
        }

        /// <summary>
        /// ETW Trace event for the Application faults (Warning) reported by Windows 
        /// </summary>
        [ConfigurationProperty("WQLEtwTraceWarningQuery", IsRequired = true)]
        public string WQLEtwTraceWarningQuery
        {
            get
            {
                return (string)this["WQLEtwTraceWarningQuery"];
            }
            set
            {
                this["WQLEtwTraceWarningQuery"] = value;
            }
        }

        /// <summary>
        /// Flag to enable the simulation mode for application faults (Failure and Warning)
        /// </summary>
        [ConfigurationProperty("SimulationMode", IsRequired = false, DefaultValue = SimModes.Off)]
        public int SimulationMode
        {
            get
            {
                return (int)this["SimulationMode"];
            }
            set
            {
                this["SimulationMode"] = value;
            }
        }

    }
}
