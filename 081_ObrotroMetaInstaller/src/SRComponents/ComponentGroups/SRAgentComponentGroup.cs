/*
 * Registers the session recording agent group under the public command-line name SRAGENT. When
 * components are initialized, it adds one component: the agent component obtained from the
 * installation manager.
 */
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.SRComponents.Components;

namespace Obrotro.MetaInstaller.SRComponents.ComponentGroups
{
    public sealed class SRAgentComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "SRAGENT";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public SRAgentComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupSRAgent, Resources.ComponentGroupSRAgentHotkey, Resources.ComponentGroupSRAgentDescription, manager)
        { }
        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(SRAgentComponent)));
        }
    }
}
