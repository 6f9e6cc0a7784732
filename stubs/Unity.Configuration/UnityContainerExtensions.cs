// Stand-in for Unity.Configuration's LoadConfiguration: registers what the <unity> section names in a Unity 5
// container (see UnityConfigurationSection for the elements it knows).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace Microsoft.Practices.Unity.Configuration
{
    public static class UnityContainerExtensions
    {
        /// <summary>Loads the "unity" section of the application's own config file.</summary>
        public static IUnityContainer LoadConfiguration(this IUnityContainer container)
        {
            var section = (UnityConfigurationSection)ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
            return container.LoadConfiguration(section);
        }

        /// <summary>Registers the types of the section's first container.</summary>
        public static IUnityContainer LoadConfiguration(this IUnityContainer container, UnityConfigurationSection section)
        {
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }

            var types = new TypeNames(section.Xml);
            var element = section.Xml.Elements("container").First();
            foreach (var register in element.Elements("register"))
            {
                var from = types.Find((string)register.Attribute("type"));
                var to = register.Attribute("mapTo") == null ? from : types.Find((string)register.Attribute("mapTo"));
                var members = register.Elements("property").Select(p => Property(p, to, types)).ToArray();
                var lifetime = (string)register.Element("lifetime")?.Attribute("type") == "singleton"
                    ? (ITypeLifetimeManager)new ContainerControlledLifetimeManager()
                    : new TransientLifetimeManager();
                container.RegisterType(from, to, (string)register.Attribute("name"), lifetime, members);
            }

            return container;
        }

        private static InjectionMember Property(XElement property, Type owner, TypeNames types)
        {
            var name = (string)property.Attribute("name");
            var propertyType = owner.GetProperty(name).PropertyType;
            if (property.Attribute("value") != null)
            {
                return new InjectionProperty(name, TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString((string)property.Attribute("value")));
            }

            var array = property.Element("array");
            if (array != null)
            {
                var elementType = propertyType.GetElementType();
                var items = array.Elements("dependency").Select(d => (object)Dependency(d, elementType, types)).ToArray();
                return new InjectionProperty(name, new ResolvedArrayParameter(elementType, items));
            }

            return new InjectionProperty(name, Dependency(property.Element("dependency"), propertyType, types));
        }

        private static ResolvedParameter Dependency(XElement dependency, Type declared, TypeNames types)
        {
            var type = dependency?.Attribute("type") == null ? declared : types.Find((string)dependency.Attribute("type"));
            return new ResolvedParameter(type, (string)dependency?.Attribute("name"));
        }

        /// <summary>Finds a type by alias, by its full name, or by its name in the section's namespaces and assemblies.</summary>
        private sealed class TypeNames
        {
            private readonly Dictionary<string, string> _aliases;
            private readonly string[] _namespaces;
            private readonly string[] _assemblies;

            public TypeNames(XElement section)
            {
                _aliases = section.Elements("alias").ToDictionary(a => (string)a.Attribute("alias"), a => (string)a.Attribute("type"));
                _namespaces = section.Elements("namespace").Select(n => (string)n.Attribute("name")).ToArray();
                _assemblies = section.Elements("assembly").Select(a => (string)a.Attribute("name")).ToArray();
            }

            public Type Find(string name)
            {
                string aliased;
                if (_aliases.TryGetValue(name, out aliased))
                {
                    name = aliased;
                }

                var type = Type.GetType(name)
                    ?? _namespaces.SelectMany(n => _assemblies.Select(a => Type.GetType(n + "." + name + ", " + a))).FirstOrDefault(t => t != null);
                if (type == null)
                {
                    throw new ConfigurationErrorsException("The type name or alias " + name + " could not be resolved.");
                }

                return type;
            }
        }
    }
}
