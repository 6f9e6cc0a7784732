// Stand-in for Unity.Configuration's UnityConfigurationSection: the <unity> section of a .config file, kept as
// XML and read by UnityContainerExtensions.LoadConfiguration. It knows the elements alias, namespace, assembly,
// container, register (type, mapTo, name), lifetime (singleton) and property (value, dependency, array of
// dependencies).
using System.Configuration;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Practices.Unity.Configuration
{
    public class UnityConfigurationSection : ConfigurationSection
    {
        public const string SectionName = "unity";

        internal XElement Xml { get; private set; }

        protected override void DeserializeSection(XmlReader reader)
        {
            Xml = XElement.Load(reader);
        }
    }
}
