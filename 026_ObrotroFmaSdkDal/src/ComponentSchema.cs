/*
 * Describes one database component for the SQL builder: its name, whether it is a Service or an
 * Sdk component, its schema fragments, its text patches and the Sdk library components it pulls
 * in. Values are fixed at construction, and the constructor checks how library components may be
 * used before the object can be handed on.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fma.Sdk.Dal
{
	[Serializable]
	public class ComponentSchema
	{
		public ComponentSchema(
            string componentName,
            ComponentType type,
			IList<ComponentSchema> libraryComponents,
			IList<SchemaFragment> fragments,
            IDictionary<string, string> patches)
		{
			ComponentName = componentName;
			LibraryComponents = libraryComponents;
			ComponentType = type;
			Fragments = fragments;
            Patches = patches;

            // Check that library components are all of type SDK
			if (libraryComponents != null)
			{
                // Only a Service component may list library components. The test is on null and
                // not on count, so an Sdk component given even an empty list throws.
                if (type != ComponentType.Service)
                {
                    throw new ArgumentException("SDK component cannot include library component: " + this.ComponentName);
                }
			    foreach (ComponentSchema libraryComponent in libraryComponents)
			    {
			        // Every listed library must itself be an Sdk component, so libraries cannot
			        // nest further Service components.
			        if (libraryComponent.ComponentType != ComponentType.Sdk)
			        {
			            throw new ArgumentException("Library component not of type SDK:" + libraryComponent.ComponentName);
			        }
			    }
			}
		}

		public string ComponentName { get; private set; }

		public ComponentType ComponentType { get; private set; }

		public IList<ComponentSchema> LibraryComponents { get; private set; }

		public IList<SchemaFragment> Fragments { get; private set; }

		/// <summary>
		/// Patches map search text to replacement text; SqlBuilder applies them to the finished
		/// script section of every schema this component's fragments land in.
		/// </summary>
		public IDictionary<string, string> Patches { get; private set; }
	}

    public enum ComponentType
	{
		Service,
		Sdk,
	}
}
