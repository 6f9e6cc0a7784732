/*
 * Defines the component group chosen as PLUGINS on the command line. Its only member is the
 * workspace app component, fetched from the manager by type. It returns true for both
 * IgnoreOnUninstall and DoNotForceUpgrade.
 */
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
    public sealed class PluginComponentGroup : InstallableComponentGroup
    {
        /// <summary>
        /// How we name this component group from the command line
        /// </summary>
        public override string CommandLineName { get { return "PLUGINS"; } }

        public override bool IgnoreOnUninstall { get { return true; } }

        public override bool DoNotForceUpgrade { get { return true; } }

        /// <summary>
        /// The display name, hotkey and description all come from resources, and the manager is
        /// handed to the base for later GetComponent calls.
        /// </summary>
        public PluginComponentGroup(InstallationManager manager)
            : base(Properties.Resources.ComponentGroupPlugins, Properties.Resources.ComponentGroupPluginsHotkey,
            Properties.Resources.ComponentGroupPluginsDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(ObrotroWorkspaceAppComponent)));
        }
    }
}
