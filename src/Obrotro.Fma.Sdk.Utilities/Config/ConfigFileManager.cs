using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel.Configuration;
using System.Xml.Linq;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>The running service's own config file (exe.config): its WCF endpoints and appSettings.</summary>
    public class ConfigFileManager
    {
        private System.Configuration.Configuration configuration;

        public static string ConfigurationFilePath()
        {
            return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        }

        /// <summary>
        /// Opens the config file. With upgrade, the settings of the installed file (or of the first
        /// previous executable's config file that exists beside it) are first merged into the new
        /// version's template, exe.template beside the exe, and written as the config file.
        /// </summary>
        public void Load(bool upgrade, ServiceUpgradeInfo upgradeInfo)
        {
            string path = ConfigurationFilePath();
            string template = Path.ChangeExtension(path, ".template");
            if (upgrade && File.Exists(template))
            {
                string dir = Path.GetDirectoryName(path);
                string old = (upgradeInfo == null || upgradeInfo.PreviousExeNames == null ? new List<string>() : upgradeInfo.PreviousExeNames)
                    .Select(n => Path.Combine(dir, (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe") + ".config"))
                    .FirstOrDefault(File.Exists) ?? (File.Exists(path) ? path : template);
                Log.TraceMsg("Upgrading config file {0} from {1} and {2}", path, old, template);
                new XDocument(ConfigUpgrade.Upgrade(XDocument.Load(old), XDocument.Load(template), true, true)).Save(path);
            }

            configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// The endpoints of the service serviceType (the WCF service named by its full name) whose
        /// contract is one of endpointTypes' types, each with that type's endpoint type ("SDK", ...).
        /// </summary>
        public IEnumerable<Tuple<ServiceEndpointElement, string>> GetTypedEndpoints(Type serviceType, IDictionary<Type, string> endpointTypes)
        {
            var group = ServiceModelSectionGroup.GetSectionGroup(configuration);
            if (group == null)
            {
                return new Tuple<ServiceEndpointElement, string>[0];
            }

            var contracts = endpointTypes.ToDictionary(kv => kv.Key.FullName, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            return group.Services.Services.OfType<ServiceElement>()
                .Where(s => s.Name == serviceType.FullName)
                .SelectMany(s => s.Endpoints.OfType<ServiceEndpointElement>())
                .Where(e => contracts.ContainsKey(e.Contract))
                .Select(e => Tuple.Create(e, contracts[e.Contract]))
                .ToList();
        }

        public void SetAppSetting(string key, string value)
        {
            var settings = configuration.AppSettings.Settings;
            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }
        }

        /// <summary>Writes every section back: Mono drops, under Modified, a section that was read and left unchanged.</summary>
        public void Save()
        {
            configuration.Save(ConfigurationSaveMode.Full);
        }
    }
}
