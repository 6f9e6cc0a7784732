using System.Configuration;

namespace UWACacheService
{
    /// <summary>
    /// The class that defines an app configuration element in Obrotro.UWACacheService.exe.config file.
    /// This is where the definition for the app must exist to either block it from enumeration, or block
    /// it from being served if it exists in cache already
    /// </summary>
    public class AppConfigElement : ConfigurationElement
    {
        /// <summary>
        /// The name of the app config element. This is the app name that the UWA cache service (or othe apps)
        /// will check against to determine whether they should disallow the app
        /// </summary>
        [ConfigurationProperty("AppName", IsRequired = true)]
        public string AppName
        {
            get
            {
                // The cast assumes the stored value is a string; a required attribute means a
                // config file missing AppName fails to load before this runs.
                return (string)this["AppName"];
            }
            set
            {
                this["AppName"] = value;
            }
        }
    }
}
