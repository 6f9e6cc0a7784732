// Stand-in for the config store client of the cloud analytics client library
// (Obrotro.WorkspaceAnalytics.CasConfigClient), whose cloud service these machines cannot reach. The config store
// is the JSON file named by appSettings "CasConfigStoreFile": {"<tenant id>": {"properties": {"<configuration
// name>": {"<payload field>": "<entity property path>"}}}}. Only the members that the Monitor's data repository
// (082) calls are here.
namespace Obrotro.WorkspaceAnalytics.CasConfigClient
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;

    using Newtonsoft.Json.Linq;

    using Obrotro.WorkspaceAnalytics.CasInterfaces;

    public class ConfigStoreClient : IConfigStoreClient
    {
        public const string ConfigStoreFileSetting = "CasConfigStoreFile";
        private readonly IEventConfiguration eventConfiguration;

        /// <summary>The event configuration answers for what the tenant has not configured in the store.</summary>
        public ConfigStoreClient(IEventConfiguration eventConfiguration)
        {
            this.eventConfiguration = eventConfiguration;
        }

        /// <summary>
        /// Reads the file at each call: the tenant's configuration of that name, else the event configuration's;
        /// a name that neither holds throws KeyNotFoundException.
        /// </summary>
        public CasConfig ReadConfig(string tenantId, string configName)
        {
            JToken properties = null;
            string file = ConfigurationManager.AppSettings[ConfigStoreFileSetting];
            if (!string.IsNullOrEmpty(file) && tenantId != null)
            {
                properties = JObject.Parse(File.ReadAllText(file))[tenantId]?["properties"]?[configName];
            }

            properties = properties ?? this.eventConfiguration.GetConfiguration()["properties"]?[configName];
            if (properties == null)
            {
                throw new KeyNotFoundException("No configuration " + configName + " for tenant " + tenantId + ".");
            }

            return new CasConfig(properties.ToObject<Dictionary<string, string>>());
        }
    }
}
