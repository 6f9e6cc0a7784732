/*
 * Declares the analytics service as a server MSI component, supplying architecture-specific
 * upgrade codes and package paths, fixed install, configure and uninstall costs, and a display
 * name from resources. Its one dependency is the analytics PowerShell snap-in component. Registry
 * configuration sits under a relative Analytics path, and upgrade preparation stops the running
 * analytics service.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Server.ComponentGroups;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class AnalyticsServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{061C21E1-7F49-2C5F-4C45-3C2E4644AA6F}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{2CC53C3F-87C9-DA9F-5302-EB5378A6584C}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Analytics_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Analytics_Service_x64.msi"; }
        }

        public AnalyticsServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.36995; }
        }

        public override double ConfigureCost
        {
            get { return 1.8798375; }
        }

        public override double UninstallCost
        {
            get { return 1.16882; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentAnalyticsService; }
        }

        protected override void InitializeDependencies()
        {
            // Only the SDK is required here. Unlike the AD identity service, no runtime
            // prerequisite is added.
            Dependencies.Add(Manager.GetComponent(typeof(AnalyticsServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Returned as a relative key path with an escaped backslash, giving Analytics\Service
            // with no leading separator.
            return "Analytics\\Service";
        }

        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroAnalytics");
        }
    }
}
