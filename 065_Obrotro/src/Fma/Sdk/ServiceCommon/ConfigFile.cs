using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel.Configuration;
using System.Xml.Linq;

using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Config;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Supporting functions for modifying MTConfig based exe.config files
    /// </summary>
    public class ConfigFile
    {
        private System.Configuration.Configuration config;
        /// <summary>
        /// Constructor with the path to the executable / config file.
        /// </summary>
        /// <param name="exePath">filename of EXE for ConfigFile object </param>
        public ConfigFile(string exePath)
        {
            ExePath = exePath;
            // The config file always sits beside the executable with ".config" appended, e.g.
            // "svc.exe" gives "svc.exe.config".
            Path = exePath + ".config";
        }

        /// <summary>
        /// Gets the EXE Path
        /// </summary>
        public string ExePath { get; }

        /// <summary>
        /// Gets the path of the App.config file
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Gets path of the Reference App.config
        /// This could be either from an executable config.template file or the backup of the App.config file
        /// </summary>
        public string ReferenceConfigPath
        {
            get
            {
                // A shipped template takes priority; the ".orig" copy of the live file is used
                // only when no template exists next to the executable.
                var templatePath = ExePath + ".template";
                if (File.Exists(templatePath))
                {
                    return templatePath;
                }
                return Path + ".orig";
            }
        }

        /// <summary>
        /// Gets or sets the configuration data file associated with the configuration object.
        /// This function will cache the underlying configurations while opening.
        /// </summary>
        /// <remarks>
        /// Function also supports previously setting the configuration file.
        /// This would be required when we do some operations on the app.config e.g. upgrade
        /// and want all the functions to use the new app.config instead of the old one
        /// which might have been cached.
        /// </remarks>
        public System.Configuration.Configuration Configuration
        {
            get
            {
                // The file is opened once and cached, so edits made through SetAppSetting
                // accumulate on the same object until Save is called or the cache is cleared.
                if (config == null)
                {
                    config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path }, ConfigurationUserLevel.None);
                }
                return config;
            }
            set
            {
                config = value;
            }
        }

        /// <summary>
        /// Refreshes configuration and all of its cached sections
        /// </summary>
        public void RefreshConfiguration()
        {
            // Clearing the cached object forces the next Configuration access to reread the file
            // from disk, which MergeOldWithNew relies on after rewriting it.
            config = null;
            // The process-wide ConfigurationManager keeps its own copies of these sections, so
            // they are refreshed as well to drop any values read before the file changed.
            ConfigurationManager.RefreshSection("appSettings");
            ConfigurationManager.RefreshSection("system.serviceModel/behaviors");
            ConfigurationManager.RefreshSection("system.serviceModel/bindings");
            ConfigurationManager.RefreshSection("system.serviceModel/client");
            ConfigurationManager.RefreshSection("system.serviceModel/services");
        }

        /// <summary>
        /// Returns the value of entry matching the key in the configuration.
        /// </summary>
        /// <param name="setting">The key of the entry to be fetched.</param>
        /// <returns>Returns the current value of setting.</returns>
        public string GetAppSetting(string setting)
        {
            return Configuration.AppSettings.Settings[setting]?.Value;
        }

        /// <summary>
        /// Sets/removes a given setting to a new value.
        /// </summary>
        /// <param name="setting">Setting to be changed.</param>
        /// <param name="value">Value of the setting to be changed to.</param>
        /// <remarks>This overrides the existing value if key is already present. Adds key/value pair in the configuration,if missing.
        /// Please refer to the Save() function to save the changes to the configuration file.</remarks>
        public void SetAppSetting(string setting, string value)
        {
            KeyValueConfigurationElement keyValue = Configuration.AppSettings.Settings[setting];
            // A null or empty value means remove the key, so an app setting can never be stored
            // with an empty value through this method.
            if (string.IsNullOrEmpty(value))
            {
                if (keyValue != null)
                {
                    Configuration.AppSettings.Settings.Remove(setting);
                }
            }
            else
            {
                if (keyValue == null)
                {
                    Configuration.AppSettings.Settings.Add(setting, value);
                }
                else
                {
                    keyValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Saves the configuration file
        /// </summary>
        public void Save()
        {
            // Minimal mode writes only changed values, and the second argument forces a write even
            // when nothing is marked as modified.
            Configuration.Save(ConfigurationSaveMode.Minimal, true);
        }

        /// <summary>
        /// Performs config upgrade by merging the old AppConfig file with the new Template App Config
        /// </summary>
        public void MergeOldWithNew()
        {
            Log.TraceMsg("Merging old config file with the new one");

            // The old file must be read before the merged result overwrites it at the same path.
            var old = XDocument.Load(Path);
            var newTemplate = XDocument.Load(ReferenceConfigPath);
            // The merged document replaces the live config wholesale; a failure in Upgrade leaves
            // the original file untouched because nothing has been saved yet.
            var newConfig = new XDocument(ConfigUpgrade.Upgrade(old, newTemplate, true, true));

            newConfig.Save(Path);
            // Without this refresh, callers would keep seeing the cached pre-upgrade
            // configuration.
            RefreshConfiguration();
        }

        /// <summary>
        /// Returns all services in the App.config file
        /// </summary>
        /// <returns>Returns all services in the App.config</returns>
        public IEnumerable<ServiceElement> AllServices()
        {
            ServiceModelSectionGroup serviceModelGroup = ServiceModelSectionGroup.GetSectionGroup(Configuration);
            if (serviceModelGroup == null)
            {
                // A config with no system.serviceModel group yields an empty list rather than
                // null, so callers can enumerate without checking.
                return new ServiceElement[0];
            }

            return serviceModelGroup.Services.Services.Cast<ServiceElement>().ToArray();
        }

        /// <summary>
        /// Returns all the endpoints present in the App.config file
        /// </summary>
        /// <returns>Returns all endpoints in the App.config</returns>
        public IEnumerable<ServiceEndpointElement> AllEndpoints()
        {
            return AllServices().SelectMany(x => x.Endpoints.OfType<ServiceEndpointElement>());
        }

        /// <summary>
        /// Returns all Http/Https based endpoints present in the App.config file
        /// </summary>
        /// <returns>Returns all Http/Https based endpoints in the App.config</returns>
        public IEnumerable<ServiceEndpointElement> AllHttpBasedEndpoints()
        {
            // Scheme comparison is ordinal and case-sensitive, so an address written with an
            // uppercase scheme such as "HTTP" is excluded.
            return AllEndpoints().Where(e => e.Address.IsAbsoluteUri && (e.Address.Scheme.Equals("http", StringComparison.Ordinal) || e.Address.Scheme.Equals("https", StringComparison.Ordinal)));
        }

        /// <summary>
        /// returns filtered elements from list of all endpoints available in the App.config
        /// </summary>
        /// <param name="endpointMapping">dictionary Type funcmapping</param>
        /// <param name="endpointType">type of interface which needs to be selected</param>
        /// <param name="selector">function to select the rules , endpoints are selected provided they satisfy filter</param>
        /// <returns>Returns all Enpoints which are filtered and conforms to the rule provided</returns>
        public IEnumerable<ServiceEndpointElement> SelectEndpoints(Dictionary<Type, string> endpointMapping, string endpointType, Func<ServiceEndpointElement, bool> selector = null)
        {
            // A null selector accepts every HTTP or HTTPS endpoint.
            var returnData = AllHttpBasedEndpoints().Where(selector ?? ((e) => true));
            if (endpointType != null)
            {
                // Contract names are matched by the full type name of each mapped interface, e.g.
                // an interface mapped to "Admin" selects endpoints whose Contract equals its
                // namespace-qualified name.
                var contractNames = new HashSet<string>(
                    endpointMapping
                        .Where(kvp => kvp.Value.Equals(endpointType, StringComparison.Ordinal))
                        .Select(kvp => kvp.Key.FullName));
                returnData = returnData.Where(e => contractNames.Contains(e.Contract));
            }
            return returnData;
        }

        /// <summary>
        /// Create backup of app.config
        /// </summary>
        public void CreateBackup()
        {
            try
            {
                // An existing backup is overwritten, so only the most recent copy is kept.
                File.Copy(Path, Path + ".bak", true);
            }
            catch (Exception e)
            {
                // A failed backup is only logged; the caller continues without one.
                Log.TraceMsg("Failed to create backup of app config: " + e.Message);
            }
        }

        /// <summary>
        /// Remove backup file
        /// </summary>
        public void RemoveBackup()
        {
            File.Delete(Path + ".bak");
        }
    }
}
