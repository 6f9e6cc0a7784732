/*
 * Registers the session recording player group under the public command-line name SRPLAYER. When
 * components are initialized, it adds one component: the player component obtained from the
 * installation manager.
 */
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.SRComponents.Components;

namespace Obrotro.MetaInstaller.SRComponents.ComponentGroups
{
    public sealed class SRPlayerComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "SRPLAYER";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

       public SRPlayerComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupSRPlayer, Resources.ComponentGroupSRPlayerHotkey, Resources.ComponentGroupSRPlayerDescription, manager)
        { }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(SRPlayerComponent)));
        }
    }
}
