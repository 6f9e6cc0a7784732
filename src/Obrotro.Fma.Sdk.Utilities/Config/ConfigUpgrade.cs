using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>Carries the settings of an installed config file over into the config template of a new version.</summary>
    public static class ConfigUpgrade
    {
        /// <summary>
        /// Returns the template's root with the old file's appSettings (values of keys both hold, plus
        /// keys only the old one has) and the old address and bindingConfiguration of each endpoint
        /// (matched by service name, contract and binding, in order).
        /// </summary>
        public static XElement Upgrade(XDocument oldConfig, XDocument template, bool keepAppSettings, bool keepEndpoints)
        {
            var result = new XElement(template.Root);

            var oldSettings = oldConfig.Root.Element("appSettings");
            if (keepAppSettings && oldSettings != null)
            {
                var settings = result.Element("appSettings");
                if (settings == null)
                {
                    settings = new XElement("appSettings");
                    result.Add(settings);
                }

                foreach (var add in oldSettings.Elements("add"))
                {
                    var key = (string)add.Attribute("key");
                    var existing = settings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
                    if (existing != null)
                    {
                        existing.SetAttributeValue("value", (string)add.Attribute("value"));
                    }
                    else
                    {
                        settings.Add(new XElement(add));
                    }
                }
            }

            if (keepEndpoints)
            {
                var oldEndpoints = Endpoints(oldConfig.Root).ToLookup(EndpointKey);
                foreach (var group in Endpoints(result).GroupBy(EndpointKey))
                {
                    foreach (var pair in group.Zip(oldEndpoints[group.Key], (e, old) => new { e, old }))
                    {
                        foreach (var name in new[] { "address", "bindingConfiguration" })
                        {
                            if (pair.old.Attribute(name) != null)
                            {
                                pair.e.SetAttributeValue(name, (string)pair.old.Attribute(name));
                            }
                        }
                    }
                }
            }

            return result;
        }

        private static IEnumerable<XElement> Endpoints(XElement root)
        {
            return root.Elements("system.serviceModel").Elements("services").Elements("service").Elements("endpoint");
        }

        private static string EndpointKey(XElement endpoint)
        {
            return (string)endpoint.Parent.Attribute("name") + "|" + (string)endpoint.Attribute("contract") + "|" + (string)endpoint.Attribute("binding");
        }
    }
}
