/*
 * Specializes the meta-installer component for ProductName.Vda. The constructor rejects a null
 * manager and stores it, then builds the product and uninstall registry key paths by appending the
 * product name to fixed roots. The three cost properties return fixed fractional values.
 */
using System;
using System.Management.Automation;

namespace Obrotro.MetaInstaller
{
    public sealed class VdaMetaInstallerComponent : MetaInstallerComponent
    {
        public VdaMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
            }

            this.Manager = manager;

            this.ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.Vda;

            this.ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.Vda;
        }

		#region VDA specific estimates

        public override double InstallCost
        {
            get { return 1.05017; }
        }

        public override double ConfigureCost
        {
            get { return 0.27065; }
        }

        public override double UninstallCost
        {
            get { return 0.0828; }
        }
        #endregion
    }
}
