/*
 * Declares the AD identity service itself as a server MSI component, supplying upgrade codes,
 * package paths, fixed phase costs and a resource name. It lists its snap-in SDK component and the
 * VC2017 runtime prerequisite as dependencies. Its configuration sits under a relative ADIdentity
 * registry path, and upgrade preparation stops its running service first.
 */
using Obrotro.MetaInstaller.Prerequisites;
namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    ///     Active Directory Identity Service.
    /// </summary>
    internal sealed class ADIdentityServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{22631AE5-7E09-5404-06A1-3802B56D22E7}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{7EEF2BF9-A4B7-2B9D-B9BC-E1D37B68216E}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\ADIdentity_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\ADIdentity_Service_x64.msi"; }
        }

        public ADIdentityServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 2.7286500; } }
        public override double ConfigureCost { get { return 1.9573500; } }
        public override double UninstallCost { get { return 1.2602600; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.ComponentADIdentityService; }
        }

        protected override void InitializeDependencies()
        {
            // Dependencies are fetched from the manager by type rather than constructed here, so
            // both types must be ones the manager can supply. The SDK is added first, then the
            // runtime prerequisite.
            Dependencies.Add(Manager.GetComponent(typeof(ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.Prerequisites.VC2017RuntimeComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return "ADIdentity\\Service";
        }

        public override void PrepareUpgrade()
        {
            // The service is stopped before the upgrade so that it is not running while its
            // package is upgraded.
            CoreUtilities.StopService("ObrotroADIdentityService");
        }
    }
}
