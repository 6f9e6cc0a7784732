using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Obrotro SR Component: Handles settings specific to the SR product.
    /// </summary>
    public sealed class SRMetaInstallerComponent : MetaInstallerComponent
    {
        #region .ctor

        /// <summary>
        /// Parameterized Constructor to allow the creator of this to specify which InstallationManager is paired with this component.
        /// </summary>
        /// <param name="manager">The InstallationManager paired with this component.</param>
        public SRMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
            }

            // Keys are derived from ProductName.SR, so renaming that value moves where the
            // installed version is looked up.
            Manager = manager;
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.SR;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.SR;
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
            // The largest install weight of these components, about 1.4 times PrintServer's 5.037.
            get { return 7; }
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
