/*
 * Declares the privileged service as a server MSI component that names a package path only for the
 * 64-bit variant. Instead of component dependencies, it registers a required component group, the
 * broker services group. An upgrade first stops the privileged service.
 */
using Obrotro.MetaInstaller.Server.ComponentGroups;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ObrotroPrivilegedServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{00000000-0000-0000-0000-000000000000}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{1BAD389C-A106-44ED-BB69-B605169CDF12}"; }
        }

        protected override string MsiPath32
        {
            get { return System.String.Empty; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\ObrotroPrivilegedService_x64.msi"; }
        }

        public ObrotroPrivilegedServiceComponent(InstallationManager manager) : base(manager)
        {
        }
        public override double InstallCost { get { return 2.79146666666667; } }
        public override double ConfigureCost { get { return 0.000933333333333333; } }
        public override double UninstallCost { get { return 1.79448; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentObrotroPrivilegedService; }
        }

        protected override void InitializeDependencies()
        {
            // This adds to RequiredGroups by type rather than to Dependencies, so the requirement
            // is a whole component group rather than one component instance fetched from the
            // manager.
            RequiredGroups.Add(typeof(BrokerServicesComponentGroup));
        }

        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroPrivilegedService");
        }
    }
}
