/*
 * Defines an installable group named "Reboot group" that users select on the command line as
 * "REBOOT"; its only member is the RebootComponent that the manager returns when asked by type.
 */
using Obrotro.MetaInstaller.TestComponents.Components;

namespace Obrotro.MetaInstaller.TestComponents.ComponentGroups
{
    public class RebootGroup : InstallableComponentGroup
    {
        public RebootGroup(InstallationManager manager)
            : base("Reboot group", "A test component group to test reboot support", manager)
        {
        }

        public override string CommandLineName
        {
            get
            {
                return "REBOOT";
            }
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(RebootComponent)));
        }
    }
}
