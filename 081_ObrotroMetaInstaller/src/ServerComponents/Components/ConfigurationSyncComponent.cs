/*
 * Describes the configuration sync service MSI, with separate x86 and x64 packages and upgrade
 * codes and no dependencies. Before an upgrade, it stops the ConfigSync service by its service
 * name.
 */
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.ServerComponents.Components
{
    public sealed class ConfigurationSyncComponent : ServerMsiComponent
    {
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\ConfigSync_Service_x64.msi"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\ConfigSync_Service_x86.msi"; } }
        protected override string UpgradeCode64 { get { return @"{2CF55B7A-D7C4-4123-B421-0EFA5ECBADFF}"; } }
        protected override string UpgradeCode32 { get { return @"{F6F733E4-3CFC-4857-8A0B-8A80055BDE76}"; } }
        public override string Name { get { return Resources.ComponentCSS; } }
        public override double InstallCost { get { return 3.6; } }
        public override double UninstallCost { get { return 1.6; } }
        public override double ConfigureCost { get { return 0.8; } }

        public ConfigurationSyncComponent(InstallationManager manager)
            : base(manager)
        { }

        protected override void InitializeDependencies()
        { }

        public override void PrepareUpgrade()
        {
            // base.PrepareUpgrade is not called, so stopping this service is the whole upgrade
            // preparation for this component.
            CoreUtilities.StopService("ObrotroConfigSyncService");
        }
    }
}
