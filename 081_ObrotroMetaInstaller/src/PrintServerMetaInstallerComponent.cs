using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Obrotro PrintServer Component: Handles settings specific to the Print Server.
    /// </summary>
    public sealed class PrintServerMetaInstallerComponent : MetaInstallerComponent
    {
        #region .ctor

        /// <summary>
        /// Parameterized Constructor to allow the creator of this to specify which InstallationManager is paired with this component.
        /// </summary>
        /// <param name="manager">The InstallationManager paired with this component.</param>
        public PrintServerMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
            }
            // Also marks the Add/Remove Programs entry as not modifiable, unlike the sibling
            // components.
            ArpNoModify = true;
            Manager = manager;
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.PrintServer;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.PrintServer;
        }
        #endregion

        #region Overrides of MetaInstallerComponent
        /// <summary>
        /// The cost to install this component corresponds to the value established after measuring several installations of
        /// this product. Again, because this installer is intended to be run from the product's media (e.g. CD-ROM), the
        /// installation cost of this component will compare a lot higher to other meta-installers that provide downloading
        /// functionality (e.g. Sky-Sploits, etc.).
        /// </summary>
        public override double InstallCost
        {
            // Install weight about three times RemotePC's 1.698. Configure and uninstall
            // contribute nothing.
            get { return 5.0372; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }
        #endregion
    }
}
