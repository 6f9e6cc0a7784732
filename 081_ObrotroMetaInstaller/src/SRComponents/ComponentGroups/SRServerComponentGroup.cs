/*
 * Registers the session recording server group under the public command-line name SRSERVER. When
 * components are initialized, it adds two components from the installation manager, the server
 * component first and then the web player component.
 */
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.SRComponents.Components;

namespace Obrotro.MetaInstaller.SRComponents.ComponentGroups
{
    public sealed class SRServerComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "SRSERVER";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public SRServerComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupSRServer, Resources.ComponentGroupSRServerHotkey, Resources.ComponentGroupSRServerDescription, manager)
        { }
        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(SRServerComponent)));
            Components.Add(Manager.GetComponent(typeof(SRWebPlayerComponent)));
        }
    }
}
