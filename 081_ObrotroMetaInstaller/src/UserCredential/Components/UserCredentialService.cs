/*
 * Describes one MSI-packaged server component to the installer framework: its 64-bit package path
 * and upgrade code, localized display name, fixed install, configure and uninstall costs, a single
 * prerequisite and a registry configuration path. Only the 64-bit slots hold values, and the
 * 32-bit upgrade code and package path return empty strings.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.UserCredential.Components
{
    public sealed class UserCredentialService : ServerMsiComponent
    {
        protected override string UpgradeCode64
        {
            get { return "{A33ACB81-985B-40E6-BEF1-16B6A973C84A}"; }
        }

        protected override string UpgradeCode32
        {
            get { return string.Empty; }
        }

        protected override string MsiPath64
        {
            get { return @"Federated Authentication Service\FederatedAuthenticationService_x64.msi"; }
        }

        protected override string MsiPath32
        {
            get { return string.Empty; }
        }

        public UserCredentialService(InstallationManager manager) : base(manager)
        {
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentUserCredentialService; }
        }

        public override double InstallCost
        {
            get { return 7; }
        }

        public override double ConfigureCost
        {
            get { return 7; }
        }

        public override double UninstallCost
        {
            get { return 7; }
        }

        /// <summary>
        /// DotNet471Component is the only prerequisite, and it is obtained through the manager
        /// rather than constructed here.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }

        /// <summary>
        /// Relative key path with no hive prefix.
        /// </summary>
        public override string RegistryConfigurationPath()
        {
            return "User Credential Service\\Service";
        }
    }
}
