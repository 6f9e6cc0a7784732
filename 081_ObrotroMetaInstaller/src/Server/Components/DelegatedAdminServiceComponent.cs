/*
 * Describes the delegated administration service package to the ServerMsiComponent base. It
 * supplies per-bitness upgrade codes and MSI paths, constant costs, a display name and a relative
 * registry subpath. It lists two dependencies: the .NET 4.7.1 component from the Prerequisites
 * namespace and the delegated admin PowerShell SDK component. Its Windows service is stopped
 * before an upgrade.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DelegatedAdminServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{3DDCB73A-62CB-4693-9ED8-30035BCC67BC}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{3536A67C-1CE9-4407-8B1A-7987F9ECA748}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\DelegatedAdmin_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\DelegatedAdmin_Service_x64.msi";
            }
        }

        public DelegatedAdminServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 2.4760333333333335;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 1.9693666666666667;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.16042;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentDelegatedAdminService;
            }
        }

        protected override void InitializeDependencies()
        {
            // Both dependencies are resolved by type through the Manager. They are added in order:
            // the .NET runtime first, then the SDK.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(DelegatedAdminServiceSdkComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Relative path with no leading backslash. DMCComponent shows such a path being
            // appended to a Software subkey.
            return @"DelegatedAdmin\Service";
        }

        public override void PrepareUpgrade()
        {
            // Stopping this one service is the whole of the upgrade preparation.
            CoreUtilities.StopService("ObrotroDelegatedAdmin");
        }
    }
}
