/*
 * Declares the app library service as a server MSI component with its upgrade codes, package
 * paths, phase costs and resource name. It depends on the app library snap-in component and keeps
 * its configuration under a relative AppLibrary registry path. It also stops its service before an
 * upgrade.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class AppLibraryServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{46E17BBD-8528-9EED-01CE-A5658EED1356}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{3BAA2926-482A-317A-35E8-F63DD9C58958}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\AppLibrary_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\AppLibrary_Service_x64.msi"; }
        }

        public AppLibraryServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 3.9612; } }
        public override double ConfigureCost { get { return 2.31846666666667; } }
        /// <summary>
        /// Zero is returned for uninstall while install and configure are non-zero, so this
        /// component adds nothing to any sum built from uninstall costs.
        /// </summary>
        public override double UninstallCost { get { return 0; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentAppLibraryService; }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(AppLibraryServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return "AppLibrary\\Service";
        }

        public override void PrepareUpgrade()
        {
            // The service is stopped first so that it is not running while its package is
            // upgraded.
            CoreUtilities.StopService("ObrotroAppLibrary");
        }
    }
}
